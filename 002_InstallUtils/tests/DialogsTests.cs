/*
 * Drives the InstallUtils dialogs from tests, with no person at the screen. The dialogs are modal,
 * so each test's call blocks. Before the call, Answer arms a WinForms timer whose ticks still run
 * inside the modal message loop; the tick finds the open dialog, fills it in and clicks a button,
 * and the call then returns with the results the test checks. Each test gets its own setup window
 * and Dialogs object, and an assertion that fails inside the timer is kept and rethrown from
 * Dispose.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InstallUtils.Tests
{
    /// <summary>
    /// Shows a setup window for the test, as the installer does, and answers dialogs from a
    /// WinForms timer that finds the open form and clicks its button.
    /// </summary>
    public class SetupWindow : IDisposable
    {
        public const string Title = "InstallUtils Tests Setup";
        private Form setup = new Form();
        private Timer timer = new Timer();
        /// <summary>
        /// An exception thrown in a timer tick would not reach the test method, so it is kept here
        /// for Dispose.
        /// </summary>
        private Exception failure = null;

        public SetupWindow()
        {
            setup.Text = Title;
            // Shown without blocking; DoEvents then lets it appear before the test opens a dialog
            // over it.
            setup.Show();
            Application.DoEvents();
        }

        public void Dispose()
        {
            timer.Dispose();
            setup.Close();
            // xUnit disposes the test class after each test, so a stored failure fails that test.
            if (failure != null) throw failure;
        }

        /// <summary>
        /// Answers the next visible form of type T other than the setup window. A failed answer
        /// closes the form, so the call returns, and fails the test.
        /// </summary>
        public void Answer<T>(Action<T> answer) where T : Form
        {
            // Only one answer is pending at a time, so the earlier timer is dropped.
            timer.Dispose();
            timer = new Timer();
            timer.Interval = 200;
            timer.Tick += delegate
            {
                // Takes the most recently opened visible form of type T that is not the setup
                // window; with T as Form this is any dialog, such as a file or folder picker.
                // Until such a form is open, the tick returns and tries again 200 ms later.
                T form = Application.OpenForms.OfType<T>().LastOrDefault(f => f.Visible && f != setup);
                if (form == null) return;
                // Stopped before answering, so a slow answer cannot run twice on the same form.
                timer.Stop();
                try
                {
                    answer(form);
                }
                catch (Exception e)
                {
                    failure = e;
                    // Closing the form lets the blocked dialog call return instead of hanging the
                    // test.
                    form.Close();
                }
            };
            timer.Start();
        }

        /// <summary>
        /// Searches depth-first through nested controls in their collection order, and returns null
        /// when no control matches.
        /// </summary>
        public static T Find<T>(Control parent, Func<T, bool> match) where T : Control
        {
            foreach (Control c in parent.Controls)
            {
                T found = c as T;
                if (found != null && match(found)) return found;
                found = Find(c, match);
                if (found != null) return found;
            }
            return null;
        }

        public static void Click(Form form, string text)
        {
            // The & that marks a shortcut key is stripped, so "&Open" matches "Open"; a missing
            // button throws NullReferenceException.
            Find<Button>(form, b => b.Text.Replace("&", "") == text).PerformClick();
        }
    }

    public class DialogsTests : SetupWindow
    {
        /// <summary>
        /// xUnit creates a new test class instance for each test, so each test gets a fresh Dialogs
        /// object and setup window.
        /// </summary>
        private Dialogs dialogs = new Dialogs();

        public DialogsTests()
        {
            // Gives the Dialogs object this test's setup window title.
            dialogs.WindowTitle = Title;
        }

        [Fact]
        public void BrowseForFileReturnsThePickedPathOrItsName()
        {
            string file = Path.GetTempFileName();
            // Runs once expecting the full path and once expecting the file name only.
            foreach (bool nameOnly in new[] { false, true })
            {
                Answer<Form>(f =>
                {
                    // The file name box; the filter and folder boxes are drop-down lists or subclasses.
                    Find<ComboBox>(f, c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = file;
                    Click(f, "Open");
                });
                // The filter has one entry, which index 1 selects.
                string picked = dialogs.BrowseForFile("Pick", Path.GetTempPath(), "All files|*.*", 1, nameOnly);
                Assert.Equal(nameOnly ? Path.GetFileName(file) : file, picked);
            }
            // Deletes the temporary file made for the test.
            File.Delete(file);
        }

        [Fact]
        public void BrowseForFolderReturnsTheSelectedFolder()
        {
            Answer<Form>(f =>
            {
                TreeView folders = Find<TreeView>(f, t => true);
                // The first folder under Desktop is the user's home folder.
                folders.SelectedNode = folders.Nodes[0].Nodes[0];
                Click(f, "OK");
            });
            // Expects the home folder, as Environment reports the Personal folder.
            Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.Personal), dialogs.BrowseForFolder("Pick a folder"));
        }

        [Fact]
        public void EnterCredentialsStoresWhatWasTyped()
        {
            Answer<Credentials>(f =>
            {
                // Direct children in the order the Credentials dialog adds them: the user name
                // box, then the password box.
                TextBox[] boxes = f.Controls.OfType<TextBox>().ToArray();
                boxes[0].Text = "admin";
                boxes[1].Text = "secret";
                Assert.True(boxes[1].UseSystemPasswordChar);
                Click(f, "OK");
            });
            dialogs.EnterCredentials("Log in", "");
            Assert.Equal("admin", dialogs.Username);
            Assert.Equal("secret", dialogs.Password);
            Assert.False(dialogs.Canceled);
        }

        [Fact]
        public void EnterCredentialsUninstallShowsItselfAndReportsCancel()
        {
            Answer<CredentialsUninstall>(f => Click(f, "Cancel"));
            dialogs.EnterCredentialsUninstall("Log in", "Uninstall");
            Assert.True(dialogs.Canceled);
        }

        [Fact]
        public void RetryCancelUninstallReportsRetry()
        {
            Answer<RetryCancel>(f => Click(f, "Retry"));
            dialogs.RetryCancelUninstall("Files in use", "");
            Assert.True(dialogs.Retry);
            Assert.False(dialogs.Canceled);
        }

        [Fact]
        public void ContinueCancelListShowsTheItemsAndReturnsTheEntry()
        {
            Answer<ContinueCancelList>(f =>
            {
                // The list holds the two items split from "alpha,beta".
                Assert.Equal(new object[] { "alpha", "beta" }, Find<ListBox>(f, l => true).Items.Cast<object>());
                TextBox entry = Find<TextBox>(f, t => true);
                // false was passed as the read-only flag, so the entry can be edited.
                Assert.False(entry.ReadOnly);
                entry.Text = "C:/data";
                Click(f, "Continue");
            });
            // C:/old is the preset value and is replaced in the dialog, so TextValue must report
            // the typed C:/data.
            dialogs.ContinueCancellListUninstall("Remove these?", "", "", "alpha,beta", "Items", "C:/old", "Folder", false);
            Assert.Equal("C:/data", dialogs.TextValue);
            Assert.True(dialogs.Continue);
            Assert.False(dialogs.Canceled);
        }

        [Fact]
        public void EnterTextUninstallReturnsTheValue()
        {
            Answer<EnterText>(f =>
            {
                TextBox box = Find<TextBox>(f, t => true);
                // The box starts at the value passed as the third argument.
                Assert.Equal("8080", box.Text);
                box.Text = "9090";
                Click(f, "OK");
            });
            dialogs.EnterTextUninstall("Enter the port", "Port", "8080");
            Assert.Equal("9090", dialogs.TextValue);
            Assert.False(dialogs.Canceled);
        }
    }
}
