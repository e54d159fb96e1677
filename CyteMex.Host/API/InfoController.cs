/*
 * Web API actions that report the host assembly's version, let a caller select a certificate
 * through the same modal dialog that HoaDonController uses, and reset a token PIN through the
 * frm_ConfigPKCS form.
 */
using CyteMex.Host.Common;
using CyteMex.Host.Forms;
using CyteMex.Host.Services;
using System;
using System.Web.Http;
using CertificateInfo = CyteMex.Host.Common.CertificateInfo;
using System.Reflection;

namespace CyteMex.Host.API
{
    public class InfoController : ApiController
    {

        [HttpPost]
        [AcceptVerbs("GET", "POST")]
        public string Version()
        {
            // Reads the version of the executing host assembly, not of the calling client.
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        /// <summary>
        /// Xuất thông tin chứng thư số
        /// </summary>
        /// <param name="mst">Mã số thuế khách hàng</param>
        /// <returns>Thông tin chứng thư số</returns>
        [HttpPost]
        [AcceptVerbs("GET", "POST")]
        public CertificateInfo GetCert(string Mst)
        {
            CertificateInfo cert = new CertificateInfo();

            // Blocks the request until the user closes the dialog; only an OK result returns the
            // chosen certificate.
            using (var frmSelectCert = new frm_SelectCertMetro(Mst))
            {
                frmSelectCert.Cert = new CertificateInfo();

                if (frmSelectCert.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    cert = frmSelectCert.Cert;
                }
            }

            return cert;
        }
        /// <summary>
        /// Reset Token
        /// </summary>
        /// <returns>Trạng thái</returns>
        [HttpPost]
        [AcceptVerbs("GET", "POST")]
        public Int32 Reset(string pin, string newpin, string serial)
        {
            // Passes the PINs and serial to a new frm_ConfigPKCS and returns its Int32 result
            // unchanged.
            return new frm_ConfigPKCS().Reset(pin,newpin,serial);
        }

    }
}
