using System;
using System.Configuration;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace CyteMex.Host.Common
{
    /// <summary>
    /// The PDF stamp as App.config sets it: PdfTemplateName, PdfTemplateAppearanceMode ("0" image
    /// left of the text, "1" right, "2" text only), PdfTemplateImage (a PNG beside the exe) and
    /// TSAUrl.
    /// </summary>
    public class PdfSignTemplate
    {
        public string Name { get; set; }
        public string AppearanceMode { get; set; }
        public string Base64Images { get; set; }

        public string GetTextSignature(X509Certificate2 cert, string signDate)
        {
            if (string.IsNullOrEmpty(signDate))
                signDate = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss");
            return "Ký số bởi: " + cert.GetNameInfo(X509NameType.SimpleName, false) + Environment.NewLine + "Ngày ký: " + signDate;
        }

        /// <summary>
        /// The timestamp server's URL; empty when none is set, and then no timestamp is asked for.
        /// </summary>
        public string GetTSAConfig()
        {
            return ConfigurationManager.AppSettings["TSAUrl"] ?? "";
        }

        public PdfSignTemplate GetTemplate()
        {
            var template = new PdfSignTemplate();
            string name = ConfigurationManager.AppSettings["PdfTemplateName"];
            template.Name = string.IsNullOrEmpty(name) ? null : name;
            template.AppearanceMode = ConfigurationManager.AppSettings["PdfTemplateAppearanceMode"];
            string image = ConfigurationManager.AppSettings["PdfTemplateImage"];
            if (!string.IsNullOrEmpty(image))
                template.Base64Images = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), image)));
            return template;
        }
    }
}
