/*
 * A modal dialog for uninstall questions that lists items and lets the user confirm or change one
 * text value. Everything is built in the constructor, which ends by calling ShowDialog and so
 * blocks until the dialog closes; afterwards TextEntry, Continue and Canceled report what the user
 * did.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace InstallUtils
{
    /// <summary>
    /// Shows a message, a titled list of the comma-separated items, a titled text box and a lower
    /// message with Continue and Cancel; the constructor shows it, so the results can be read at
    /// once.
    /// </summary>
    public class ContinueCancelList : Form
    {
        /// <summary>
        /// Kept as a field, unlike the other controls, because TextEntry reads it after the dialog
        /// has closed.
        /// </summary>
        private TextBox txtEntry = new TextBox();

        public ContinueCancelList(string message, string msgLower, string caption, string listCsv, string listTitle, string txtBxEntry, string txtBxTitle, bool txtBxEntryRO)
        {
            Text = caption;
            ClientSize = new Size(400, 330);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;

            Label lblMessage = new Label();
            lblMessage.Text = message;
            lblMessage.SetBounds(10, 10, 380, 30);

            Label lblList = new Label();
            lblList.Text = listTitle;
            lblList.SetBounds(10, 45, 380, 20);
            ListBox lstItems = new ListBox();
            // A null list counts as empty. Empty entries are dropped, so "alpha,,beta," gives two
            // items, and entries are not trimmed, so "a, b" gives "a" and " b".
            lstItems.Items.AddRange((listCsv ?? "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
            lstItems.SetBounds(10, 65, 380, 130);

            Label lblEntry = new Label();
            lblEntry.Text = txtBxTitle;
            lblEntry.SetBounds(10, 200, 380, 20);
            txtEntry.Text = txtBxEntry;
            // A read-only box still shows the preset value, and TextEntry then returns that value
            // unchanged.
            txtEntry.ReadOnly = txtBxEntryRO;
            txtEntry.SetBounds(10, 220, 380, 20);

            Label lblLower = new Label();
            lblLower.Text = msgLower;
            lblLower.SetBounds(10, 250, 380, 30);

            Button btnContinue = new Button();
            btnContinue.Text = "Continue";
            // A button with a DialogResult closes the modal dialog and leaves that result on the
            // form.
            btnContinue.DialogResult = DialogResult.OK;
            btnContinue.SetBounds(225, 295, 80, 25);

            Button btnCancel = new Button();
            btnCancel.Text = "Cancel";
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.SetBounds(310, 295, 80, 25);

            Controls.AddRange(new Control[] { lblMessage, lblList, lstItems, lblEntry, txtEntry, lblLower, btnContinue, btnCancel });
            // Enter clicks Continue and Escape clicks Cancel.
            AcceptButton = btnContinue;
            CancelButton = btnCancel;
            // Must come last: the dialog has to be complete before it is shown, and the call does
            // not return until the dialog closes.
            ShowDialog();
        }

        public string TextEntry
        {
            get { return txtEntry.Text; }
        }

        public bool Continue
        {
            // Closing the window by its title bar also sets Cancel, so after the constructor
            // returns exactly one of Continue and Canceled is true.
            get { return DialogResult == DialogResult.OK; }
        }

        public bool Canceled
        {
            get { return DialogResult == DialogResult.Cancel; }
        }
    }
}
