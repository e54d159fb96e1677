/*
 * Drives the certificate endpoints end to end. Get starts a background answer to the certificate
 * picker, makes the HTTP call that opens the picker, and waits for the answer task only after the
 * response arrives. It then parses the JSON into a CertificateInfo. The theory checks that the
 * chosen certificate comes back from each action, and the fact checks that cancelling gives a
 * result with no serial.
 */
using System.Linq;
using System.Windows.Forms;
using CyteMex.Host.Common;
using CyteMex.Host.Forms;
using Newtonsoft.Json;
using Xunit;

namespace CyteMex.Tests
{
    /// <summary>Info/GetCert, HoaDon/GetCert and GetCertAll: the user picks a certificate in the dialog.</summary>
    public class GetCertTests
    {
        private static CertificateInfo Get(string action, string button, int listed = 1)
        {
            // The answer task is started before the request because the request blocks until the
            // dialog is closed.
            var answered = Dialogs.Answer<frm_SelectCertMetro>(form =>
            {
                var list = (ListView)form.Controls["lvCert"];
                Assert.Equal(listed, list.Items.Count);
                // Column 2 of each row is matched against the store serial. Single throws if no
                // row or more than one row matches.
                list.Items.Cast<ListViewItem>().Single(item => item.SubItems[2].Text == Api.StoreSerial).Selected = true;
                Dialogs.Click(form, button);
            });
            string json = Api.Client.GetStringAsync(action).Result;
            // Waiting here brings out, wrapped in an AggregateException, any assertion failure or
            // timeout raised inside the dialog callback.
            answered.Wait();
            return JsonConvert.DeserializeObject<CertificateInfo>(json);
        }

        [Theory]
        [InlineData("Info/GetCert?Mst=0101234567", 1)]
        [InlineData("HoaDon/GetCert?Mst=0101234567", 1)]
        [InlineData("HoaDon/GetCertAll", 2)]
        public void GetCertReturnsTheChosenCertificate(string action, int listed)
        {
            var cert = Get(action, "btnOK", listed);

            Assert.Equal(Api.StoreSerial, cert.SerialNumber);
            Assert.Contains("MST:0101234567", cert.Subject);
        }

        [Fact]
        public void GetCertCancelledReturnsAnEmptyOne()
        {
            Assert.Null(Get("HoaDon/GetCert?Mst=0101234567", "btnCancel").SerialNumber);
        }
    }
}
