/*
 * A read-only dialog that shows a message above a scrollable text box of output, with a Close
 * button. The constructor does not show it; the caller does.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace InstallUtils
{
    /// <summary>
    /// Shows the exit code and captured output of a failed batch file, read-only, with a button
    /// that closes it.
    /// </summary>
    public class DisplayForm : Form
    {
        public DisplayForm(string caption, string message, string output)
        {
            Text = caption;
            ClientSize = new Size(500, 330);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;

            Label lblMessage = new Label();
            lblMessage.Text = message;
            lblMessage.SetBounds(10, 10, 480, 20);

            // Read-only, multiline and scrollable, so the output can be read and copied but not
            // changed.
            TextBox txtOutput = new TextBox();
            txtOutput.Multiline = true;
            txtOutput.ReadOnly = true;
            txtOutput.ScrollBars = ScrollBars.Both;
            txtOutput.Text = output;
            txtOutput.SetBounds(10, 35, 480, 250);

            Button btnClose = new Button();
            btnClose.Text = "Close";
            btnClose.DialogResult = DialogResult.OK;
            btnClose.SetBounds(410, 295, 80, 25);

            Controls.AddRange(new Control[] { lblMessage, txtOutput, btnClose });
            AcceptButton = btnClose;
            // Close is both the accept and the cancel button, so Enter and Escape both close the
            // dialog.
            CancelButton = btnClose;
        }
    }
}
