/*
 * Produces a visible CMS detached PDF signature with iTextSharp and returns the signed PDF as
 * base64. Both methods ask DigitalCertificateInfo.GetListCert for certificates by serials and
 * date, but only the first entry is ever used, because every path through the loop body returns.
 * SignPdf signs with that certificate through X509Certificate2Signature and a temporary file.
 * SignPdf2 signs through a SignedSession that is logged in first, and writes to memory. In both,
 * the signature box is sized from page 1 and placed on the last page.
 */
using CyteMex.Core.Common;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using log4net;
using Org.BouncyCastle.X509;
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace CyteMex.Core.Sign
{
    public class PdfSigner
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(XmlSign).Name);

        public PdfSigner()
        {
        }

        /// <summary>
        /// Returns null with the not-found message when no certificate matches. Any exception while
        /// signing the first certificate returns null with the error message, and later
        /// certificates are not tried.
        /// </summary>
        public string SignPdf(string fileData, DateTime SignDate, ref string message, string serials = "")
        {
            var cers = DigitalCertificateInfo.GetListCert(serials, SignDate);
            if (cers.Count > 0)
            {
                foreach (var cer in cers)
                {
                    try
                    {
                        string tmp = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

                        // The output name is a new GUID appended directly to the application data
                        // path string, so each call gets a distinct file.
                        string outPutFilePath = tmp + Guid.NewGuid();
                        // The chain holds only the signer's own certificate, converted to
                        // BouncyCastle form from its raw DER bytes.
                        Org.BouncyCastle.X509.X509Certificate[] chain = new Org.BouncyCastle.X509.X509Certificate[1];

                        X509CertificateParser cp = new X509CertificateParser();
                        chain[0] = cp.ReadCertificate(cer.RawData);
                        X509Certificate2Signature signature = new X509Certificate2Signature(cer, "SHA-256");
                        string SubjectName = cer.GetNameInfo(X509NameType.SimpleName, false);
                        PdfReader reader = new PdfReader(Convert.FromBase64String(fileData));
                        FileStream os = new FileStream(outPutFilePath, FileMode.Create);
                        // The null character as PDF version keeps the source document's version.
                        PdfStamper stamper = PdfStamper.CreateSignature(reader, os, '\0');

                        Rectangle psize;

                        // For pages rotated 90 or 270 degrees, the rotated size swaps width and
                        // height, so the box is measured against the page as displayed.
                        if (reader.GetPageRotation(1) == 90 || reader.GetPageRotation(1) == 270)
                            psize = reader.GetPageSizeWithRotation(1);
                        else
                            psize = reader.GetPageSize(1);

                        int width = 200;
                        int height = 50;
                        int margin = 25;

                        // GetLeft and GetBottom add the margin to the page edges. On a 595 by 842
                        // page with origin 0,0 the box is 25,25 to 225,75, 200 wide and 50 tall.
                        float x = psize.GetLeft(margin);
                        float y = psize.GetBottom(margin);
                        float x1 = (psize.GetLeft(margin)) + width;
                        float y1 = (psize.GetBottom(margin)) + height;
                        Rectangle rect = new Rectangle(x, y, x1, y1);
                        PdfSignatureAppearance appearance = stamper.SignatureAppearance;

                        var path = Path.GetDirectoryName(Application.ExecutablePath) + "\\Resources\\times.ttf";
                        // IDENTITY_H with embedding lets the Vietnamese text in Layer2Text render
                        // with the bundled Times font.
                        BaseFont bf = BaseFont.CreateFont(path, BaseFont.IDENTITY_H, true);

                        appearance.Layer2Font = new iTextSharp.text.Font(bf, 8f, iTextSharp.text.Font.NORMAL, BaseColor.Red);

                        // The visible text shows the certificate's simple subject name and the
                        // date as day-month-year. SignDate is also stored as the signature time
                        // just below.
                        appearance.Layer2Text = "Ký số bởi: " + SubjectName + " " + Environment.NewLine + "Ngày ký: " + SignDate.ToString("dd-MM-yyyy");


                        // The background image is decoded from the Images.Background base64
                        // string, and a decode failure falls into the catch.
                        appearance.Image = iTextSharp.text.Image.GetInstance(Convert.FromBase64String(Images.Background));
                        appearance.ImageScale = 1.0f;
                        appearance.SignDate = SignDate;
                        // The box is computed from page 1 but placed on the last page, in a new
                        // field named Signature, so a document already holding that field name
                        // fails here.
                        appearance.SetVisibleSignature(rect, reader.NumberOfPages, "Signature");

                        appearance.Render = PdfSignatureAppearance.SignatureRender.Description;
                        appearance.Acro6Layers = true;

                        // Estimated size 0 and the null CRL, OCSP and timestamp arguments mean no
                        // revocation data or timestamp is embedded.
                        MakeSignature.SignDetached(appearance, signature, chain, null, null, null, 0, CryptoStandard.Cms);

                        var reader2 = File.ReadAllBytes(outPutFilePath);

                        var instance = Convert.ToBase64String(reader2);

                        // The temporary output is deleted only on success; on an exception the
                        // file stays behind.
                        File.Delete(outPutFilePath);

                        // A copy of the signed bytes is also written to signed.pdf in the same
                        // folder prefix, replacing any previous copy.
                        File.WriteAllBytes(tmp + "signed.pdf", reader2);

                        return instance;
                    }
                    catch (Exception ex)
                    {
                        message = "Lỗi trong quá trình ký. Vui lòng thử lại";
                        _logger.Error("Sign PDF error: " + ex);
                        return null;
                    }
                }
                return null;
            }
            else
            {
                message = "Không tìm thấy chứng thư số. Vui lòng kiểm tra lại";
                return null;
            }
        }

        /// <summary>
        /// Same appearance and placement as SignPdf, but the signature object comes from the
        /// session rather than from cer. cer only supplies the chain and the subject name shown on
        /// the page.
        /// </summary>
        public string SignPdf2(string fileData, DateTime SignDate, ref string message, string serials = "")
        {
            var cers = DigitalCertificateInfo.GetListCert(serials, SignDate);
            if (cers.Count > 0)
            {
                foreach (var cer in cers)
                {
                    try
                    {
                        Org.BouncyCastle.X509.X509Certificate[] chain = new Org.BouncyCastle.X509.X509Certificate[1];

                        X509CertificateParser cp = new X509CertificateParser();
                        chain[0] = cp.ReadCertificate(cer.RawData);
                        SignedSession session = SignedSession.getSession(serials, SignDate);
                        // A missing session or a session without a certificate throws. The catch
                        // below turns that into null with the error message, so session.Message
                        // reaches only the log.
                        if (session==null)
                        {
                            throw new Exception("Không tìm thấy token hợp lệ. Kiểm tra lại token đăng ký");
                        }
                        if (session.Certificate == null)
                        {
                            throw new Exception("Không tìm thấy chứng thư hợp lệ " + session.Message);
                        }
                        // Login must happen before the signature object is built and before
                        // SignDetached uses it.
                        session.Login();

                        Pkcs11RsaSignature2 signature = new Pkcs11RsaSignature2(session);

                        string SubjectName = cer.GetNameInfo(X509NameType.SimpleName, false);
                        PdfReader reader = new PdfReader(Convert.FromBase64String(fileData));
                        // Output goes to memory, so no temporary file is written or cleaned up.
                        MemoryStream ms = new MemoryStream();

                        PdfStamper stamper = PdfStamper.CreateSignature(reader, ms, '\0');

                        Rectangle psize;

                        if (reader.GetPageRotation(1) == 90 || reader.GetPageRotation(1) == 270)
                            psize = reader.GetPageSizeWithRotation(1);
                        else
                            psize = reader.GetPageSize(1);

                        int width = 200;
                        int height = 50;
                        int margin = 25;

                        float x = psize.GetLeft(margin);
                        float y = psize.GetBottom(margin);
                        float x1 = (psize.GetLeft(margin)) + width;
                        float y1 = (psize.GetBottom(margin)) + height;
                        Rectangle rect = new Rectangle(x, y, x1, y1);
                        PdfSignatureAppearance appearance = stamper.SignatureAppearance;


                        var path = Path.GetDirectoryName(Application.ExecutablePath) + "\\Resources\\times.ttf";
                        BaseFont bf = BaseFont.CreateFont(path, BaseFont.IDENTITY_H, true);

                        appearance.Layer2Font = new iTextSharp.text.Font(bf, 8f, iTextSharp.text.Font.NORMAL, BaseColor.Red);

                        appearance.Layer2Text = "Ký số bởi: " + SubjectName + " " + Environment.NewLine + "Ngày ký: " + SignDate.ToString("dd-MM-yyyy");


                        appearance.Image = iTextSharp.text.Image.GetInstance(Convert.FromBase64String(Images.Background));
                        appearance.ImageScale = 1.0f;
                        appearance.SignDate = SignDate;

                        appearance.SetVisibleSignature(rect, reader.NumberOfPages, "Signature");

                        appearance.Render = PdfSignatureAppearance.SignatureRender.Description;
                        appearance.Acro6Layers = true;

                        MakeSignature.SignDetached(appearance, signature, chain, null, null, null, 0, CryptoStandard.Cms);

                        var reader2 = ms.ToArray();

                        var instance = Convert.ToBase64String(reader2);

                        return instance;
                    }
                    catch (Exception ex)
                    {
                        message = "Lỗi trong quá trình ký. Vui lòng thử lại";
                        _logger.Error("Sign PDF error: " + ex);
                        return null;
                    }
                }
                return null;
            }
            else
            {
                message = "Không tìm thấy chứng thư số. Vui lòng kiểm tra lại";
                return null;
            }
        }

    }
}
