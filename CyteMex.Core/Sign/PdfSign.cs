/*
 * Signs a base64 PDF with a visible PAdES signature through SignLib and returns the signed
 * document as base64. Both overloads load the bytes and set the certificate, the font, the text,
 * the page and the rectangle. They add an optional image, request LTV level 2 and an optional
 * timestamp server, then apply the signature. Failures, including bad base64 or an unparsable
 * date, set message and return null instead of throwing, and a null certificate sets the not-found
 * message.
 */
using CyteMex.Core.Common;
using log4net;
using SignLib;
using SignLib.Pdf;
using System;
using System.Drawing;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace CyteMex.Core.Sign
{
    public class PdfSign
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(PdfSign).Name);

        public PdfSign()
        {
        }


        /// <summary>
        /// Uses page exactly as given and sets no SignatureDate, so the library's own date applies.
        /// The second overload defaults the page and accepts a date string.
        /// </summary>
        public string SignPdfBase64(string fileData, X509Certificate2 x509, string textSignature, string base64Images, int typeImage, string urlTimstamp, int page, int pageX, int pageY, int pageW, int pageH, ref string message)
        {
            if (x509 != null)
            {
                try
                {
                    var fileByte = Convert.FromBase64String(fileData);
                    var sign = new PdfSignature();
                    sign.LoadPdfDocument(fileByte);
                    sign.DigitalSignatureCertificate = x509;
                    // The font is read from Resources\times.ttf beside the running executable, so
                    // signing fails into the catch if that file is missing.
                    sign.FontFile = Path.GetDirectoryName(Application.ExecutablePath) + "\\Resources\\times.ttf";
                    sign.SignatureText = textSignature;

                    sign.SignaturePage = page;
                    sign.SignatureAppearsOnAllPages = false;
                    // System.Drawing.Rectangle takes x, y, width and height, so pageW and pageH
                    // are sizes, not corner coordinates.
                    sign.SignatureAdvancedPosition = new Rectangle(pageX, pageY, pageW, pageH);

                    if (!string.IsNullOrEmpty(base64Images))
                    {
                        // typeImage 2 drops the image entirely. 0 puts text right of the image and
                        // 1 puts it left. Any other value still attaches the image but leaves the
                        // image type unchanged.
                        if (typeImage != 2)
                        {
                            var imgByte = Convert.FromBase64String(base64Images);
                            sign.SignatureImage = imgByte;
                            if (typeImage == 0)
                                sign.SignatureImageType = SignatureImageType.ImageTextRight;
                            if (typeImage == 1)
                                sign.SignatureImageType = SignatureImageType.ImageTextLeft;
                        }
                    }

                    sign.HashAlgorithm = SignLib.HashAlgorithm.SignLibDefault;
                    sign.PadesLtvLevel = PadesLtvLevel.LtvLevel2;
                    sign.SignatureStandard = PdfSignatureStandard.Pades;
                    // An empty urlTimstamp skips timestamping; a malformed one throws
                    // UriFormatException, which the catch turns into null.
                    if (!string.IsNullOrEmpty(urlTimstamp))
                        sign.TimeStamping.ServerUrl = new Uri(urlTimstamp);
                    var signPdfBase64 = Convert.ToBase64String(sign.ApplyDigitalSignature());
                    return signPdfBase64;
                }
                catch (Exception ex)
                {
                    message = "Lỗi trong quá trình ký. Vui lòng thử lại";
                    _logger.Error("Sign PDF error: " + ex);
                    return null;
                }
            }
            else
            {
                message = "Không tìm thấy chứng thư số. Vui lòng kiểm tra lại";
                return null;
            }
        }


        /// <summary>
        /// Adds an optional existing field name and a signature date string to the first overload.
        /// A page of zero or less falls back to page 1.
        /// </summary>
        public string SignPdfBase64(string fileData, X509Certificate2 x509, string textSignature, string fieldName, string signDate, string base64Images, int typeImage, string urlTimstamp, int page, int pageX, int pageY, int pageW, int pageH, ref string message)
        {
            if (x509 != null)
            {
                try
                {
                    var fileByte = Convert.FromBase64String(fileData);
                    var sign = new PdfSignature();
                    sign.LoadPdfDocument(fileByte);
                    sign.DigitalSignatureCertificate = x509;
                    sign.FontFile = Path.GetDirectoryName(Application.ExecutablePath) + "\\Resources\\times.ttf";
                    sign.SignatureText = textSignature;
                    sign.SignaturePage = (page > 0) ? page : 1;
                    sign.SignatureAppearsOnAllPages = false;
                    sign.SignatureAdvancedPosition = new Rectangle(pageX, pageY, pageW, pageH);
                    // signDate must match dd-MM-yyyy HH:mm:ss exactly, with the null provider
                    // meaning the current culture. Any other shape throws and the method returns
                    // null with the error message.
                    if (!String.IsNullOrEmpty(signDate))
                        sign.SignatureDate = DateTime.ParseExact(signDate, "dd-MM-yyyy HH:mm:ss", null);
                    else
                    {
                        sign.SignatureDate = DateTime.Now;
                    }

                    if (!string.IsNullOrEmpty(base64Images))
                    {
                        if (typeImage != 2)
                        {
                            var imgByte = Convert.FromBase64String(base64Images);
                            sign.SignatureImage = imgByte;
                            if (typeImage == 0)
                                sign.SignatureImageType = SignatureImageType.ImageTextRight;
                            if (typeImage == 1)
                                sign.SignatureImageType = SignatureImageType.ImageTextLeft;
                        }
                    }

                    sign.HashAlgorithm = SignLib.HashAlgorithm.SignLibDefault;
                    sign.PadesLtvLevel = PadesLtvLevel.LtvLevel2;
                    sign.SignatureStandard = PdfSignatureStandard.Pades;
                    if (!string.IsNullOrEmpty(urlTimstamp))
                        sign.TimeStamping.ServerUrl = new Uri(urlTimstamp);
                    var result = string.Empty;
                    // A non-empty fieldName signs that named field; otherwise the library places a
                    // new signature at the configured page and rectangle.
                    if (!string.IsNullOrEmpty(fieldName))
                        result = Convert.ToBase64String(sign.ApplyDigitalSignature(fieldName));
                    else
                        result = Convert.ToBase64String(sign.ApplyDigitalSignature());
                    return result;
                }
                catch (Exception ex)
                {
                    message = "Lỗi trong quá trình ký. Vui lòng thử lại";
                    _logger.Error("Sign PDF error: " + ex);
                    return null;
                }
            }
            else
            {
                message = "Không tìm thấy chứng thư số. Vui lòng kiểm tra lại";
                return null;
            }
        }
    }
}
