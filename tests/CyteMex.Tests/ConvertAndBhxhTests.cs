/*
 * Drives two endpoints through the running listener: HoaDon/HtmlToPdfV2, which turns invoices
 * through an XSLT into one PDF, and QuanovoBHXH/SignXml, which signs a declaration into a named
 * tag. PDF results are checked by reading them with iTextSharp. Signatures are located with
 * HoaDonTests.Signatures and verified with XmlSign.XacThucXML. Failures are checked by their Error
 * status and message.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using CyteMex.Host.API;
using CyteMex.Core.Sign;
using CyteMex.Host.Common;
using CyteMex.Host.Models.BaoHiem;
using iTextSharp.text.pdf;
using Xunit;

namespace CyteMex.Tests
{
    /// <summary>HoaDon/HtmlToPdfV2 and QuanovoBHXH/SignXml.</summary>
    public class ConvertAndBhxhTests
    {
        /// <summary>
        /// Puts the SHDon number of each invoice into a heading, so each rendered invoice carries
        /// its own text.
        /// </summary>
        private const string Xslt = "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\"><xsl:output method=\"html\" encoding=\"utf-8\"/>"
            + "<xsl:template match=\"/\"><html><head><meta charset=\"utf-8\"/></head><body><h1>Hóa đơn số <xsl:value-of select=\"//SHDon\"/></h1></body></html></xsl:template></xsl:stylesheet>";

        [Fact]
        public void HtmlToPdfV2MergesEachInvoiceOnItsPage()
        {
            var result = Api.Post<ConvertHtmlToPdfCytemexInput>("HoaDon/HtmlToPdfV2", new ConvertHtmlToPdfCytemexInput
            {
                xslt = Api.Base64(Xslt),
                lstxml = new List<string> { Api.Base64(Api.Invoice), Api.Base64(Api.Invoice.Replace("<SHDon>1", "<SHDon>2")) },
                convertHtmlToPdfInput = new ConvertHtmlToPdfInput { orientation = "Landscape", paperSize = "A5", marginTop = 10, marginBottom = 10, marginLeft = 10, marginRight = 10 }
            });

            // Two invoices give two pages. A5 is 148 by 210 mm, about 420 by 595 points, and
            // Landscape swaps the two sides, so page 2 must be 595 wide and 420 high, compared to
            // zero decimal places.
            var reader = new PdfReader(Convert.FromBase64String(result.filedata));
            Assert.Equal(2, reader.NumberOfPages);
            Assert.Equal(595, reader.GetPageSize(2).Width, 0);
            Assert.Equal(420, reader.GetPageSize(2).Height, 0);
        }

        [Fact]
        public void HtmlToPdfV2WhosePagesFailIsNoLongerCounted()
        {
            // Sends two copies of the same invoice with no convertHtmlToPdfInput. The response is
            // not read; only the controller's state afterwards is checked.
            Api.Post<ConvertHtmlToPdfCytemexInput>("HoaDon/HtmlToPdfV2", new ConvertHtmlToPdfCytemexInput
            {
                xslt = Api.Base64(Xslt),
                lstxml = new List<string> { Api.Base64(Api.Invoice), Api.Base64(Api.Invoice) }
            });

            // Reads the controller's private static count field by reflection, which must be 0
            // once the request is done. If the field is renamed, GetField returns null and this
            // line throws.
            Assert.Equal(0, typeof(HoaDonController).GetField("count", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
        }

        private const string Declaration = "<?xml version=\"1.0\" encoding=\"utf-8\"?><Hoso><NoiDung Id=\"ND1\"><MaDonVi>TA1234</MaDonVi></NoiDung><CKy_Dvi /></Hoso>";

        /// <summary>
        /// TagSign NoiDung has Id ND1, so the reference points at #ND1 and the signature goes into
        /// the existing CKy_Dvi. The root Hoso has no Id, so the URI is empty, and the test expects
        /// a CKy_Moi element, absent from the input, to hold the signature.
        /// </summary>
        [Theory]
        [InlineData("NoiDung", "CKy_Dvi", "#ND1", "/Hoso/CKy_Dvi/ds:Signature[@Id='sigid']")]
        [InlineData("Hoso", "CKy_Moi", "", "/Hoso/CKy_Moi/ds:Signature[@Id='sigid']")]
        public void KySignsTheDeclarationIntoItsTag(string tagSign, string tagSignName, string uri, string place)
        {
            var result = Api.Post<KyXmlResult>("QuanovoBHXH/SignXml", new KyXmlInput
            {
                XmlData = Api.Base64(Declaration), CertSerial = Api.StoreSerial, TagSign = tagSign, TagSignName = tagSignName, SignDate = DateTime.Now.ToString("dd/MM/yyyy")
            });

            Assert.Equal(FileStatus.Signed, result.Status);
            var signature = HoaDonTests.Signatures(result.XmlData, place);
            Assert.Equal(uri, signature[0]["SignedInfo"]["Reference"].GetAttribute("URI"));
            // XacThucXML answers its verification result as the string True.
            Assert.Equal("True", new XmlSign().XacThucXML(result.XmlData));
        }

        /// <summary>
        /// A sign date one day ahead, given with a time, is refused. The expired serial, sent with
        /// no sign date, is refused with its serial put in place of the {expired} placeholder.
        /// </summary>
        [Theory]
        [InlineData("future", "Thời gian ký không được phép lớn hơn ngày hiện tại.")]
        [InlineData("expired", "Không tìm thấy chứng thư số hợp lệ {expired}")]
        public void KyAnswersAnErrorWithItsMessage(string fault, string message)
        {
            var result = Api.Post<KyXmlResult>("QuanovoBHXH/SignXml", new KyXmlInput
            {
                XmlData = Api.Base64(Declaration), CertSerial = fault == "expired" ? Api.ExpiredSerial : Api.StoreSerial, TagSign = "NoiDung", TagSignName = "CKy_Dvi",
                SignDate = fault == "future" ? DateTime.Now.AddDays(1).ToString("dd/MM/yyyy HH:mm:ss") : null
            });

            Assert.Equal(FileStatus.Error, result.Status);
            Assert.Equal(message.Replace("{expired}", Api.ExpiredSerial), result.Message);
        }
    }
}
