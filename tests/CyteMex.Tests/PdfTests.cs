/*
 * Covers PDF signing, both through the SignPdf endpoint and directly through the core PdfSign and
 * PdfSigner classes. Pdf builds an in-memory A4 document with the given number of pages. Signature
 * reopens the signed bytes, requires exactly one signature field and checks it cryptographically.
 * The tests then compare the signer's serial, written as upper-case hex, and the field's page and
 * rectangle with what was asked, and check the error details returned for bad input.
 */
using System;
using System.IO;
using System.Linq;
using CyteMex.Core.Common;
using CyteMex.Core.Sign;
using CyteMex.Host.Common;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Xunit;

namespace CyteMex.Tests
{
    /// <summary>HoaDon/SignPdf and the Core's PDF signers.</summary>
    public class PdfTests
    {
        /// <summary>
        /// Each page gets one paragraph, and every page after the first starts with NewPage. Close
        /// must come before ToArray so the writer has flushed the whole file into the stream.
        /// </summary>
        public static byte[] Pdf(int pages)
        {
            using (var ms = new MemoryStream())
            {
                var document = new Document(PageSize.A4);
                PdfWriter.GetInstance(document, ms);
                document.Open();
                for (int i = 1; i <= pages; i++)
                {
                    if (i > 1)
                        document.NewPage();
                    document.Add(new Paragraph("Hoa don trang " + i));
                }
                document.Close();
                return ms.ToArray();
            }
        }

        /// <summary>The one signature's field, checked against the document, and its signer's serial.</summary>
        public static PdfPkcs7 Signature(byte[] pdf, out AcroFields fields)
        {
            fields = new PdfReader(pdf).AcroFields;
            // Single throws unless the document has exactly one signature name.
            var pkcs7 = fields.VerifySignature(fields.GetSignatureNames().Cast<string>().Single());
            Assert.True(pkcs7.Verify());
            return pkcs7;
        }

        [Fact]
        public void SignPdfStampsTheGivenPageAndBox()
        {
            var result = Api.Post<PdfSignInfo_Bill>("HoaDon/SignPdf", new PdfSignInfo_Bill
            {
                FileData = Convert.ToBase64String(Pdf(2)), CertSerial = Api.StoreSerial, SignDate = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                Page = 2, PX = 300, PY = 100, PW = 250, PH = 70
            });

            Assert.Equal(FileStatus.Signed, result.Status);
            var pkcs7 = Signature(Convert.FromBase64String(result.FileDataSigned), out AcroFields fields);
            // The certificate's serial is written in base 16 and upper-cased to match the form of
            // the stored serial string.
            Assert.Equal(Api.StoreSerial, pkcs7.SigningCertificate.SerialNumber.ToString(16).ToUpper());
            var position = fields.GetFieldPositions(fields.GetSignatureNames().Cast<string>().Single());
            // The positions are page, lower-left x and y, then upper-right x and y: page 2, 300,
            // 100, 300+250=550 and 100+70=170.
            Assert.Equal(new float[] { 2, 300, 100, 550, 170 }, position);
        }

        [Theory]
        [InlineData("", "Không có dữ liệu ký.")]
        [InlineData("JVBERi0=", "Lỗi trong quá trình ký. Vui lòng thử lại")]
        public void SignPdfAnswersAnErrorForNoOrBadData(string data, string detail)
        {
            // Empty data and data that cannot be signed must each give their own error detail.
            var result = Api.Post<PdfSignInfo_Bill>("HoaDon/SignPdf", new PdfSignInfo_Bill { FileData = data, CertSerial = Api.StoreSerial, Page = 1, PW = 200, PH = 50 });

            Assert.Equal(FileStatus.Error, result.Status);
            Assert.Equal(detail, result.ErrorDetail);
        }

        [Fact]
        public void SignPdfAnswersAnErrorForAnUnknownSerial()
        {
            var result = Api.Post<PdfSignInfo_Bill>("HoaDon/SignPdf", new PdfSignInfo_Bill { FileData = Convert.ToBase64String(Pdf(1)), CertSerial = "0BADC0DE" });

            Assert.Equal(FileStatus.Error, result.Status);
            // The error detail for an unknown serial names that serial.
            Assert.Equal("Vui long kiem tra token, không tìm thấy serial 0BADC0DE", result.ErrorDetail);
        }

        [Fact]
        public void PdfSignSignsWithAStoreCertificateOrSaysItHasNone()
        {
            var cert = DigitalCertificateInfo.GetFirstCert(Api.StoreSerial, DateTime.Now);
            string message = "";
            string signed = new PdfSign().SignPdfBase64(Convert.ToBase64String(Pdf(1)), cert, "Ký số bởi: Cong ty Thu nghiem", null, 2, null, 1, 20, 20, 200, 50, ref message);

            Signature(Convert.FromBase64String(signed), out AcroFields fields);
            // With no certificate, SignPdfBase64 returns null and reports the missing certificate
            // through the ref message.
            Assert.Null(new PdfSign().SignPdfBase64("", null, "", null, 0, null, 1, 0, 0, 1, 1, ref message));
            Assert.Equal("Không tìm thấy chứng thư số. Vui lòng kiểm tra lại", message);
        }

        [Fact]
        public void PdfSignerSignsWithTheStoreCertificateOnTheLastPage()
        {
            string message = "";
            string signed = new PdfSigner().SignPdf(Convert.ToBase64String(Pdf(3)), DateTime.Now, ref message, Api.StoreSerial);

            var pkcs7 = Signature(Convert.FromBase64String(signed), out AcroFields fields);
            // Entry 0 of the field's positions is its page number; for a three-page document, 3
            // means the last page.
            Assert.Equal(3f, fields.GetFieldPositions("Signature")[0]);
            Assert.Equal(Api.StoreSerial, pkcs7.SigningCertificate.SerialNumber.ToString(16).ToUpper());
        }
    }
}
