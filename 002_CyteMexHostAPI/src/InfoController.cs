using CyteMex.Host.Common;
using CyteMex.Host.Forms;
using CyteMex.Host.Services;
using System;
using System.Diagnostics;
using System.Web.Http;
using System.Web.Http.Cors;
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
            string strVersion = "";
            Assembly ayAssembly = Assembly.GetExecutingAssembly();
            FileVersionInfo ayFileVersionInfo = FileVersionInfo.GetVersionInfo(ayAssembly.Location);
            strVersion = ayFileVersionInfo.FileVersion;
            string strVersionOS = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            string strAssemblyOS = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            string strProductOS = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion;
           
            return strVersionOS;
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
            //gán giá trị ban đầu
            int sta = 0;
            sta = new frm_ConfigPKCS().Reset(pin,newpin,serial);
            return sta;
        }

    }
}
