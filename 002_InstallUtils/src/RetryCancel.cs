/*
 * A modal Retry/Cancel prompt that shows itself from its constructor; once the constructor
 * returns, Retry and Canceled report which button was chosen.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace InstallUtils
{
    /// <summary>
    /// Shows the message with Retry and Cancel; the constructor shows it, so the results can be
    /// read at once.
    /// </summary>
    public class RetryCancel : Form
    {
        public RetryCancel(string message, string caption)
        {
            Text = caption;
            ClientSize = new Size(340, 110);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;

            Label lblMessage = new Label();
            lblMessage.Text = message;
            // The label is taller than in the other dialogs, leaving room for a message of several
            // lines.
            lblMessage.SetBounds(10, 10, 320, 55);

            Button btnRetry = new Button();
            btnRetry.Text = "Retry";
            btnRetry.DialogResult = DialogResult.Retry;
            btnRetry.SetBounds(165, 75, 80, 25);

            Button btnCancel = new Button();
            btnCancel.Text = "Cancel";
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.SetBounds(250, 75, 80, 25);

            Controls.AddRange(new Control[] { lblMessage, btnRetry, btnCancel });
            // Enter retries and Escape cancels.
            AcceptButton = btnRetry;
            CancelButton = btnCancel;
            ShowDialog();
        }

        /// <summary>
        /// Closing by the title bar gives Cancel, so after the constructor returns one of Retry and
        /// Canceled is true.
        /// </summary>
        public bool Retry
        {
            get { return DialogResult == DialogResult.Retry; }
        }

        public bool Canceled
        {
            get { return DialogResult == DialogResult.Cancel; }
        }
    }
}
