using System;

namespace InstallUtils
{
    /// <summary>
    /// Credentials for uninstall, where there is no setup window to own the dialog: the
    /// constructor shows it, so the results can be read at once.
    /// </summary>
    public class CredentialsUninstall : Credentials
    {
        public CredentialsUninstall(string message, string caption)
            : base(message, caption)
        {
            ShowDialog();
        }
    }
}
