/*
 * A certificate chooser built in code. The constructor fills a details list from
 * DigitalCertificateInfo.GetCertificatesFromStore and keeps each X509Certificate2 in its row's
 * Tag. The OK handler turns the selected row into a CertificateInfo. Cancel closes with
 * DialogResult.Cancel without touching Cert, which only the OK handler sets.
 */
using CyteMex.Core.Common;
using CyteMex.Host.Common;
using System;
using System.Drawing;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace CyteMex.Host.Forms
{
    /// <summary>
    /// Lists the user's certificates for a tax code (all of them for an empty one); OK with a row
    /// chosen sets Cert from it.
    /// </summary>
    public class frm_SelectCertMetro : Form
    {
        private readonly ListView lvCert;

        public CertificateInfo Cert { get; set; }

        public frm_SelectCertMetro(string mst)
        {
            Text = "Chọn chứng thư số";
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
            ClientSize = new Size(640, 260);

            lvCert = new ListView { Name = "lvCert", View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, Location = new Point(12, 12), Size = new Size(616, 200) };
            lvCert.Columns.Add("Chủ thể", 220);
            lvCert.Columns.Add("Nhà cung cấp", 170);
            lvCert.Columns.Add("Số serial", 130);
            lvCert.Columns.Add("Hiệu lực đến", 90);
            foreach (X509Certificate2 cert in DigitalCertificateInfo.GetCertificatesFromStore(mst))
            {
                // Columns: the subject's simple name, the issuer's simple name (the true flag),
                // the serial in hex, and the last valid day as dd/MM/yyyy.
                var item = new ListViewItem(new[] { cert.GetNameInfo(X509NameType.SimpleName, false), cert.GetNameInfo(X509NameType.SimpleName, true), cert.GetSerialNumberString(), cert.NotAfter.ToString("dd/MM/yyyy") });
                // Keeping the certificate in Tag spares the OK handler a second store lookup.
                item.Tag = cert;
                lvCert.Items.Add(item);
            }

            // OK has no DialogResult of its own: the handler sets it only when a row is selected,
            // so pressing OK or Enter with nothing chosen leaves the dialog open.
            var btnOK = new Button { Name = "btnOK", Text = "Đồng ý", Location = new Point(472, 224) };
            btnOK.Click += btnOK_Click;
            var btnCancel = new Button { Name = "btnCancel", Text = "Hủy", DialogResult = DialogResult.Cancel, Location = new Point(553, 224) };
            Controls.AddRange(new Control[] { lvCert, btnOK, btnCancel });
            AcceptButton = btnOK;
            CancelButton = btnCancel;
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            if (lvCert.SelectedItems.Count == 0)
                return;
            var cert = (X509Certificate2)lvCert.SelectedItems[0].Tag;
            // Subject and Issuer keep the full distinguished names, unlike the simple names the
            // list shows.
            Cert = new CertificateInfo
            {
                SerialNumber = cert.GetSerialNumberString(),
                Subject = cert.Subject,
                Issuer = cert.Issuer,
                ValidFrom = cert.NotBefore,
                ValidTo = cert.NotAfter
            };
            DialogResult = DialogResult.OK;
        }
    }
}
