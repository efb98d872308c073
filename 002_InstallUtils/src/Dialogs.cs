/*
 * Prompts the user through Windows Forms dialogs on behalf of COM callers and keeps what was
 * entered in instance fields, which are read afterwards through the properties. The browse methods
 * and EnterCredentials look up a top-level window by the title in WindowTitle and wrap its handle
 * in WindowWrapper, so the dialog is owned by that window; if no window matches they show nothing.
 * The methods ending in Uninstall do no window lookup and read their results straight from the
 * form objects they construct. The Canceled, Continue and Retry flags are only ever set to true
 * here, so once set they stay set for the life of the instance.
 */
using System;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.IO;

namespace InstallUtils
{
    /// <summary>
    /// This is a wrapper class that implements IWin32Window.  It allows us
    /// to set the owner of a form to any handle.
    /// </summary>
    public class WindowWrapper : IWin32Window
    {
        public WindowWrapper(IntPtr handle)
        {
            _hwnd = handle;
        }

        public IntPtr Handle
        {
            get { return _hwnd; }
        }

        /// <summary>
        /// The handle is stored as given, without a check for IntPtr.Zero, and the wrapper neither
        /// owns nor releases it.
        /// </summary>
        private IntPtr _hwnd;
    }

    [ComVisible(true)]
    public class Dialogs
    {
        private string windowTitle = "";
        
        private string _sUsername = string.Empty;
        private string _sPassword = string.Empty;
        private bool _bCanceled = false;
        private bool _bContinue = false;
        private bool _bRetry = false;
        /// <summary>
        /// ContinueCancellListUninstall, EnterTextUninstall and the TextValue setter all write this
        /// field, so it holds whichever of them wrote last.
        /// </summary>
        private string _sResults = "";

        #region Getter Methods

        public string Username
        {
            get { return _sUsername; }
        }

        public string Password
        {
            get { return _sPassword; }
        }

        public bool Canceled
        {
            get { return _bCanceled; }
        }

        public bool Continue
        {
            get { return _bContinue; }
        }
        
        public bool Retry
        {
            get { return _bRetry; }
        }

        public string TextValue
        {
            get { return _sResults; }
            set { _sResults = value; }
        }

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern IntPtr FindWindow(string ClassName, string WindowText);

        public string WindowTitle
        {
            get { return windowTitle; }
            set { windowTitle = value; }
        }

        #endregion

        #region Dialogs

        /// <summary>
        /// Returns the chosen full path, or just the file name when fileNameOnly is set
        /// (C:\data\a.txt gives a.txt). Returns an empty string on cancel or when no owner window
        /// is found. filterIndex is one-based, as OpenFileDialog expects.
        /// </summary>
        public string BrowseForFile(string title, string initDir, string filter, int filterIndex, bool fileNameOnly)
        {
            IntPtr hwnd = FindWindow(null, windowTitle);

            if (hwnd != IntPtr.Zero)
            {
                WindowWrapper wrapper = new WindowWrapper(hwnd);
                OpenFileDialog fd = new OpenFileDialog();

                fd.Title = title;
                fd.InitialDirectory = initDir;
                // Filter must be pairs of text and pattern separated by '|'. A malformed filter
                // throws ArgumentException, which is not caught here and reaches the caller.
                fd.Filter = filter;
                fd.FilterIndex = filterIndex;
                // RestoreDirectory puts the process's current directory back after the dialog
                // closes, so browsing does not change how relative paths resolve.
                fd.RestoreDirectory = true;
                fd.Multiselect = false;

                if (fd.ShowDialog(wrapper) == DialogResult.OK)
                {
                    if (fileNameOnly)
                    {
                        FileInfo fi = new FileInfo(fd.FileName);
                        return fi.Name;
                    }
                    else
                    {
                        return fd.FileName;
                    }
                }
                else return "";
            }
            else
                return "";
        }

        /// <summary>
        /// Returns the selected folder path, or an empty string on cancel or when no owner window
        /// is found.
        /// </summary>
        public string BrowseForFolder(string desc)
        {
            IntPtr hwnd = FindWindow(null, windowTitle);

            if (hwnd != IntPtr.Zero)
            {
                WindowWrapper wrapper = new WindowWrapper(hwnd);
                FolderBrowserDialog fd = new FolderBrowserDialog();

                fd.Description = desc;
                fd.ShowNewFolderButton = true;

                if (fd.ShowDialog(wrapper) == DialogResult.OK)
                {
                    return fd.SelectedPath;
                }
                else return "";
            }
            else
            {
                return "";
            }
        }


        /// <summary>
        /// An empty message or caption falls back to a default text. When no owner window is found,
        /// the stored username, password and Canceled flag are left unchanged.
        /// </summary>
        public void EnterCredentials(string sMessage, string sCaption)
        {
            if (string.IsNullOrEmpty(sMessage))
            {
                sMessage = "Enter credentials";
            }
            if (string.IsNullOrEmpty(sCaption))
            {
                sCaption = "Credentials";
            }

            IntPtr hwnd = FindWindow(null, windowTitle);

            if (hwnd != IntPtr.Zero)
            {
                WindowWrapper wrapper = new WindowWrapper(hwnd);

                Credentials crds = new Credentials(sMessage, sCaption);
                crds.ShowDialog(wrapper);
                // Username and Password are copied even when the form reports Canceled, so check
                // Canceled before using them.
                if(crds.Canceled)
                    _bCanceled = true;
                _sUsername = crds.Username;
                _sPassword = crds.Password;
            }
        }

        public void EnterCredentialsUninstall(string sMessage, string sCaption)
        {
            if (string.IsNullOrEmpty(sMessage))
            {
                sMessage = "Enter credentials";
            }
            if (string.IsNullOrEmpty(sCaption))
            {
                sCaption = "Credentials";
            }

            // No ShowDialog call is made in this method; Canceled, Username and Password are read
            // from the form directly after its constructor returns.
            CredentialsUninstall crds = new CredentialsUninstall(sMessage, sCaption);
            if (crds.Canceled)
                _bCanceled = true;
            _sUsername = crds.Username;
            _sPassword = crds.Password;
        }

        public void RetryCancelUninstall(string sMessage, string sCaption)
        {
            if (string.IsNullOrEmpty(sMessage))
            {
                sMessage = "Retry or Cancel?";
            }
            if (string.IsNullOrEmpty(sCaption))
            {
                sCaption = "Question?";
            }

            // Canceled and Retry are checked independently, so one call may set either flag or
            // both.
            RetryCancel rc = new RetryCancel(sMessage, sCaption);
            if (rc.Canceled)
                _bCanceled = true;
            if (rc.Retry)
                _bRetry = true;
        }

        /// <summary>
        /// Only the message, lower message and caption get defaults; the list CSV, titles and text
        /// box entry reach ContinueCancelList exactly as passed, including null.
        /// </summary>
        public void ContinueCancellListUninstall(string sMessage, string sMsgLower, string sCaption, string sListCsv, string sListTitle, string sTxtBxEntry, string sTxtBxTitle, bool bTxtBxEntryRO)
        {
            if (string.IsNullOrEmpty(sMessage))
            {
                sMessage = "Do you with to continue or cancel?";
            }
            if (string.IsNullOrEmpty(sMsgLower))
            {
                sMsgLower = "Continue or Cancel?";
            }
            if (string.IsNullOrEmpty(sCaption))
            {
                sCaption = "Question?";
            }

            ContinueCancelList list = new ContinueCancelList(sMessage, sMsgLower, sCaption, sListCsv, sListTitle, sTxtBxEntry, sTxtBxTitle, bTxtBxEntryRO);
            // TextEntry is stored before the flags are read, so _sResults is overwritten even when
            // the form reports Canceled.
            _sResults = list.TextEntry;
            if (list.Canceled)
                _bCanceled = true;
            if (list.Continue)
                _bContinue = true;
        }

        public void EnterTextUninstall(string sMessage, string sCaption, string sValue)
        {
            if (string.IsNullOrEmpty(sMessage))
            {
                sMessage = "Enter value.";
            }
            if (string.IsNullOrEmpty(sCaption))
            {
                sCaption = "Get Value";
            }
            
            // sValue is handed to EnterText unchanged, and et.Value replaces _sResults whether or
            // not Canceled is set.
            EnterText et = new EnterText(sMessage, sCaption, sValue);
            if (et.Canceled)
                _bCanceled = true;
            _sResults = et.Value;
        }

        #endregion
    }
}
