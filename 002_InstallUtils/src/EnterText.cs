/*
 * A modal prompt for one text value. The constructor builds it, presets the box to the given value
 * and calls ShowDialog, so it returns only after OK, Cancel or closing; Value then holds the text
 * and Canceled tells whether to use it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace InstallUtils
{
    /// <summary>
    /// Asks for one value, preset to the given one; the constructor shows it, so the results can
    /// be read at once.
    /// </summary>
    public class EnterText : Form
    {
        private TextBox txtValue = new TextBox();

        public EnterText(string message, string caption, string value)
        {
            Text = caption;
            ClientSize = new Size(340, 120);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;

            Label lblMessage = new Label();
            lblMessage.Text = message;
            lblMessage.SetBounds(10, 10, 320, 30);
            // Preset, so that OK without editing returns the given value unchanged.
            txtValue.Text = value;
            txtValue.SetBounds(10, 48, 320, 20);

            Button btnOK = new Button();
            btnOK.Text = "OK";
            btnOK.DialogResult = DialogResult.OK;
            btnOK.SetBounds(165, 85, 80, 25);

            Button btnCancel = new Button();
            btnCancel.Text = "Cancel";
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.SetBounds(250, 85, 80, 25);

            Controls.AddRange(new Control[] { lblMessage, txtValue, btnOK, btnCancel });
            AcceptButton = btnOK;
            CancelButton = btnCancel;
            ShowDialog();
        }

        public string Value
        {
            get { return txtValue.Text; }
        }

        public bool Canceled
        {
            // True for Cancel and for closing by the title bar; only OK clears it.
            get { return DialogResult != DialogResult.OK; }
        }
    }
}
