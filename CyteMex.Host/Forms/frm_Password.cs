/*
 * A PIN prompt built in code, with no designer file. The buttons carry DialogResult values, so
 * ShowDialog ends with OK or Cancel. Enter and Escape press those buttons through AcceptButton and
 * CancelButton.
 */
using System.Drawing;
using System.Windows.Forms;

namespace CyteMex.Host.Forms
{
    /// <summary>
    /// Asks for the token's PIN; PIN gives what was typed.
    /// </summary>
    public class frm_Password : Form
    {
        private readonly TextBox txtPin;

        public string PIN
        {
            get { return txtPin.Text; }
        }

        public frm_Password(string message)
        {
            Text = "Mã PIN";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            // TopMost keeps the prompt in front of other windows.
            TopMost = true;
            ClientSize = new Size(320, 110);

            var lblMessage = new Label { Name = "lblMessage", Text = message, Location = new Point(12, 12), AutoSize = true };
            // UseSystemPasswordChar masks what is typed; PIN returns the text unchanged, so it may
            // be empty.
            txtPin = new TextBox { Name = "txtPin", Location = new Point(12, 38), Width = 296, UseSystemPasswordChar = true };
            var btnOK = new Button { Name = "btnOK", Text = "Đồng ý", DialogResult = DialogResult.OK, Location = new Point(152, 72) };
            var btnCancel = new Button { Name = "btnCancel", Text = "Hủy", DialogResult = DialogResult.Cancel, Location = new Point(233, 72) };
            Controls.AddRange(new Control[] { lblMessage, txtPin, btnOK, btnCancel });
            AcceptButton = btnOK;
            CancelButton = btnCancel;
        }
    }
}
