using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CyteMex.Tests
{
    /// <summary>Answers the program's next dialog of a kind, as the user would, from another thread.</summary>
    public static class Dialogs
    {
        public static Task Answer<TForm>(Action<TForm> answer, Func<TForm, bool> which = null) where TForm : Form
        {
            return Task.Run(() =>
            {
                for (int i = 0; i < 600; i++)
                {
                    var form = Application.OpenForms.OfType<TForm>().FirstOrDefault(f => f.Visible && (which == null || which(f)));
                    if (form != null)
                    {
                        form.Invoke(new Action(() => answer(form)));
                        return;
                    }
                    Thread.Sleep(100);
                }
                throw new TimeoutException(typeof(TForm).Name + " did not open");
            });
        }

        public static void Click(Form form, string button)
        {
            ((Button)form.Controls[button]).PerformClick();
        }

        /// <summary>Types the PIN into the PIN dialog that shows this message and presses OK.</summary>
        public static Task EnterPin(string pin, string message = "Vui lòng nhập mã PIN")
        {
            return Answer<CyteMex.Host.Forms.frm_Password>(form =>
            {
                form.Controls["txtPin"].Text = pin;
                Click(form, "btnOK");
            }, form => form.Controls["lblMessage"].Text == message);
        }
    }
}
