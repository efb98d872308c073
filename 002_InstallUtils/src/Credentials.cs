/*
 * Builds a credentials dialog but does not show it. The caller shows it and reads Username,
 * Password and Canceled once it has closed. The dialog is centered on its parent window, and
 * CredentialsUninstall derives from it to show itself.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace InstallUtils
{
    /// <summary>
    /// Asks for a user name and a masked password; Canceled is true unless OK was clicked.
    /// </summary>
    public class Credentials : Form
    {
        /// <summary>
        /// Fields, so that the properties can read the typed text after the dialog has closed.
        /// </summary>
        private TextBox txtUsername = new TextBox();
        private TextBox txtPassword = new TextBox();

        public Credentials(string message, string caption)
        {
            Text = caption;
            ClientSize = new Size(340, 150);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;

            Label lblMessage = new Label();
            lblMessage.Text = message;
            lblMessage.SetBounds(10, 10, 320, 30);

            Label lblUsername = new Label();
            lblUsername.Text = "User name:";
            lblUsername.SetBounds(10, 50, 80, 20);
            txtUsername.SetBounds(95, 48, 235, 20);

            Label lblPassword = new Label();
            lblPassword.Text = "Password:";
            lblPassword.SetBounds(10, 80, 80, 20);
            // Shows masking characters in place of the typed password; Password still returns the
            // real text.
            txtPassword.UseSystemPasswordChar = true;
            txtPassword.SetBounds(95, 78, 235, 20);

            Button btnOK = new Button();
            btnOK.Text = "OK";
            btnOK.DialogResult = DialogResult.OK;
            btnOK.SetBounds(165, 115, 80, 25);

            Button btnCancel = new Button();
            btnCancel.Text = "Cancel";
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.SetBounds(250, 115, 80, 25);

            Controls.AddRange(new Control[] { lblMessage, lblUsername, txtUsername, lblPassword, txtPassword, btnOK, btnCancel });
            // Enter confirms with OK and Escape cancels.
            AcceptButton = btnOK;
            CancelButton = btnCancel;
        }

        public string Username
        {
            get { return txtUsername.Text; }
        }

        public string Password
        {
            get { return txtPassword.Text; }
        }

        public bool Canceled
        {
            // Anything but OK counts as canceled. That includes closing by the title bar, and
            // reading the property before the dialog has closed, while DialogResult is still None.
            get { return DialogResult != DialogResult.OK; }
        }
    }
}
