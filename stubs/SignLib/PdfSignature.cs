// Stand-in for the SignLib library's PDF signing classes that this program calls.
// The real work (visible stamp, CMS/CAdES signature, RFC 3161 timestamp) is done
// through iTextSharp.LGPLv2.Core: PdfStamper, PdfSignatureAppearance and MakeSignature.

using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using Org.BouncyCastle.X509;
using BcCertificate = Org.BouncyCastle.X509.X509Certificate;

namespace SignLib
{
    public enum HashAlgorithm
    {
        SignLibDefault // SHA-256
    }

    public class TimeStamping
    {
        // When set, an RFC 3161 timestamp is requested from this server.
        public Uri ServerUrl { get; set; }
    }
}

namespace SignLib.Pdf
{
    public enum SignatureImageType
    {
        ImageTextRight, // image on the left, text on the right
        ImageTextLeft   // text on the left, image on the right
    }

    public enum PadesLtvLevel
    {
        None,
        LtvLevel2 // accepted; no LTV data (OCSP/CRL) is embedded by this stand-in
    }

    public enum PdfSignatureStandard
    {
        Cms,
        Pades // CAdES-based signature (ETSI.CAdES.detached)
    }

    public class PdfSignature
    {
        private byte[] document;

        public X509Certificate2 DigitalSignatureCertificate { get; set; }
        public string FontFile { get; set; }
        public string SignatureText { get; set; }
        public int SignaturePage { get; set; } = 1;
        public bool SignatureAppearsOnAllPages { get; set; }
        public System.Drawing.Rectangle SignatureAdvancedPosition { get; set; }
        public byte[] SignatureImage { get; set; }
        public SignatureImageType SignatureImageType { get; set; }
        public DateTime SignatureDate { get; set; } = DateTime.Now;
        public HashAlgorithm HashAlgorithm { get; set; }
        public PadesLtvLevel PadesLtvLevel { get; set; }
        public PdfSignatureStandard SignatureStandard { get; set; }
        public TimeStamping TimeStamping { get; } = new TimeStamping();

        public void LoadPdfDocument(byte[] pdf)
        {
            document = pdf;
        }

        // Signs into a new signature field with a unique name.
        public byte[] ApplyDigitalSignature()
        {
            return Sign(null);
        }

        // Signs into the empty signature field of that name, or into a new visible field so named.
        public byte[] ApplyDigitalSignature(string fieldName)
        {
            return Sign(fieldName);
        }

        private byte[] Sign(string fieldName)
        {
            if (document == null)
            {
                throw new InvalidOperationException("No PDF document loaded.");
            }
            if (DigitalSignatureCertificate == null || !DigitalSignatureCertificate.HasPrivateKey)
            {
                throw new InvalidOperationException("A certificate with a private key is required.");
            }
            if (SignatureAppearsOnAllPages)
            {
                throw new NotSupportedException("Signatures on all pages are not supported.");
            }

            var reader = new PdfReader(document);
            using (var output = new MemoryStream())
            {
                // Append as an incremental update when the document is already signed,
                // so earlier signatures stay valid.
                bool append = reader.AcroFields.GetSignatureNames().Count > 0;
                var stamper = PdfStamper.CreateSignature(reader, output, '\0', null, append);
                var appearance = stamper.SignatureAppearance;
                appearance.SignDate = SignatureDate;
                appearance.Acro6Layers = true;

                if (fieldName != null && reader.AcroFields.GetBlankSignatureNames().Contains(fieldName))
                {
                    appearance.SetVisibleSignature(fieldName);
                }
                else
                {
                    var p = SignatureAdvancedPosition;
                    var rect = new Rectangle(p.X, p.Y, p.X + p.Width, p.Y + p.Height);
                    appearance.SetVisibleSignature(rect, SignaturePage, fieldName ?? appearance.GetNewSigName());
                }

                var font = string.IsNullOrEmpty(FontFile)
                    ? new Font()
                    : new Font(BaseFont.CreateFont(ResolvePath(FontFile), BaseFont.IDENTITY_H, BaseFont.EMBEDDED));
                appearance.Layer2Font = font;
                appearance.Layer2Text = SignatureText;
                appearance.Render = PdfSignatureAppearance.SignatureRender.Description;
                if (SignatureImage != null && SignatureImage.Length > 0)
                {
                    DrawImageAndText(appearance, font);
                }

                var cert = DigitalSignatureCertificate;
                IExternalSignature signature = new X509Certificate2Signature(cert, "SHA-256");
                ITsaClient tsa = TimeStamping.ServerUrl == null
                    ? null
                    : new TsaClientBouncyCastle(TimeStamping.ServerUrl.AbsoluteUri);
                var standard = SignatureStandard == PdfSignatureStandard.Pades ? CryptoStandard.Cades : CryptoStandard.Cms;
                MakeSignature.SignDetached(appearance, signature, GetChain(cert), null, null, tsa, 0, standard);
                return output.ToArray();
            }
        }

        // Draws the image in one half of the box and the text in the other half (layer 2).
        private void DrawImageAndText(PdfSignatureAppearance appearance, Font font)
        {
            const float margin = 2;
            var image = Image.GetInstance(SignatureImage);
            var box = appearance.Rect;
            float half = box.Width / 2;
            bool imageLeft = SignatureImageType == SignatureImageType.ImageTextRight;
            float imageX = imageLeft ? 0 : half;
            float textX = imageLeft ? half : 0;
            var layer = appearance.GetLayer(2);

            float scale = Math.Min((half - 2 * margin) / image.Width, (box.Height - 2 * margin) / image.Height);
            float w = image.Width * scale;
            float h = image.Height * scale;
            layer.AddImage(image, w, 0, 0, h, imageX + (half - w) / 2, (box.Height - h) / 2);

            if (!string.IsNullOrEmpty(SignatureText))
            {
                var textBox = new Rectangle(textX + margin, margin, textX + half - margin, box.Height - margin);
                var sized = new Font(font);
                sized.Size = PdfSignatureAppearance.FitText(font, SignatureText, textBox, 12, PdfWriter.RUN_DIRECTION_DEFAULT);
                var column = new ColumnText(layer);
                column.SetSimpleColumn(new Phrase(SignatureText, sized), textBox.Left, textBox.Bottom,
                    textBox.Right, textBox.Top, sized.Size, Element.ALIGN_LEFT);
                column.Go();
            }
        }

        private static ICollection<BcCertificate> GetChain(X509Certificate2 cert)
        {
            var chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.Build(cert);
            var parser = new X509CertificateParser();
            var result = new List<BcCertificate>();
            foreach (var element in chain.ChainElements)
            {
                result.Add(parser.ReadCertificate(element.Certificate.RawData));
            }
            if (result.Count == 0)
            {
                result.Add(parser.ReadCertificate(cert.RawData));
            }
            return result;
        }

        // Windows-style paths (backslashes) are tried with '/' when the file is not found as given.
        private static string ResolvePath(string path)
        {
            return File.Exists(path) ? path : path.Replace('\\', Path.DirectorySeparatorChar);
        }
    }
}
