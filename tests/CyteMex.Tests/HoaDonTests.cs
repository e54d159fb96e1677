/*
 * Exercises the invoice XML endpoints over HTTP with the store certificate. Request builds a body
 * from the shared sample invoice and adds the node names that standard 78 needs. Signatures finds
 * ds:Signature elements by XPath. Verify posts XML back to XacThucChuKy and returns its "True" or
 * "False" answer. The tests sign and check where each standard puts the signature, verify it, and
 * check the error answers for bad dates, unknown serials and changed data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using CyteMex.Host.Common;
using Xunit;

namespace CyteMex.Tests
{
    /// <summary>HoaDon/SignXml, SignMultiXml and XacThucChuKy with the user's store certificate.</summary>
    public class HoaDonTests
    {
        /// <summary>
        /// Only standard 78 gets explicit node names; for other standards those fields keep their
        /// defaults. typeId defaults to 1, and the standard theory passes 2.
        /// </summary>
        public static XmlSignInfo_Bill Request(string serial, int standard, int typeId = 1)
        {
            var request = new XmlSignInfo_Bill { CertSerial = serial, XmlData = Api.Base64(Api.Invoice), TypeID = typeId, Standard = standard };
            if (standard == 78)
            {
                request.NodeToSign_Name = "DLHDon";
                request.SignNode_Name = "/HDon/DSCKS/NBan";
            }
            return request;
        }

        public static string Verify(string xmlData)
        {
            // Only XmlData is sent, and the endpoint's verdict comes back as a string in the
            // XmlData field of the response.
            return Api.Post<XmlSignInfo_Bill>("HoaDon/XacThucChuKy", new XmlSignInfo_Bill { XmlData = xmlData }).XmlData;
        }

        [Theory]
        [InlineData(32, "/HDon/ds:Signature[@Id='buyer']")]
        [InlineData(68, "/HDon/DSCKS/NMua/ds:Signature[@Id='buyer']")]
        [InlineData(78, "/HDon/DSCKS/NBan/ds:Signature")]
        [InlineData(92, "/HDon/DSCKS/NMua/ds:Signature")]
        public void SignXmlSignsEachStandardWhereItsSignatureBelongs(int standard, string place)
        {
            // Any leftover Output.xml is removed first, so the last assertion shows that this call
            // wrote none.
            File.Delete("Output.xml");
            var result = Api.Post<XmlSignInfo_Bill>("HoaDon/SignXml", Request(Api.StoreSerial, standard, 2));

            Assert.Equal(FileStatus.Signed, result.Status);
            // The expected place differs by standard: 32 puts the signature directly under HDon
            // with Id buyer, 68 and 92 put it under DSCKS/NMua, and 78 under DSCKS/NBan.
            Assert.Single(Signatures(result.XmlData, place));
            Assert.Equal("True", Verify(result.XmlData));
            Assert.False(File.Exists("Output.xml"));
        }

        public static XmlNodeList Signatures(string xmlData, string xpath)
        {
            var doc = Api.Xml(xmlData);
            var ns = new XmlNamespaceManager(doc.NameTable);
            // The ds prefix must map to the XML-DSig namespace, or none of the signature XPaths in
            // these tests would match.
            ns.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");
            return doc.SelectNodes(xpath, ns);
        }

        [Fact]
        public void SignXmlSignsTheSecondNodeToo()
        {
            var request = Request(Api.StoreSerial, 78);
            // The 2nd fields ask for DLHDon to be signed a second time and placed under NMua, so
            // both NBan and NMua each hold exactly one signature, and the whole document must
            // still verify.
            request.NodeToSign_Name2nd = "DLHDon";
            request.SignNode_Name2nd = "/HDon/DSCKS/NMua";
            var result = Api.Post<XmlSignInfo_Bill>("HoaDon/SignXml", request);

            Assert.Equal(FileStatus.Signed, result.Status);
            Assert.Single(Signatures(result.XmlData, "/HDon/DSCKS/NBan/ds:Signature"));
            Assert.Single(Signatures(result.XmlData, "/HDon/DSCKS/NMua/ds:Signature"));
            Assert.Equal("True", Verify(result.XmlData));
        }

        [Fact]
        public void SignMultiXmlAnswersEachInvoice()
        {
            var future = Request(Api.StoreSerial, 92);
            // The second invoice is dated two days ahead in dd-MM-yyyy form.
            future.SignDate = DateTime.Now.AddDays(2).ToString("dd-MM-yyyy");
            var results = Api.Post<LstXmlSignInfo_Bill>("HoaDon/SignMultiXml", new LstXmlSignInfo_Bill
            {
                lstXmlSignInfo_Bill = new List<XmlSignInfo_Bill> { Request(Api.StoreSerial, 92), future }
            }).lstXmlSignInfo_Bill;

            Assert.Equal(2, results.Count);
            Assert.Equal(FileStatus.Signed, results[0].Status);
            // Results come back in request order, so the batch goes on after one item fails: the
            // first is signed and the future-dated one is an error.
            Assert.Equal(FileStatus.Error, results[1].Status);
        }

        [Fact]
        public void XacThucChuKyTellsAChangedInvoice()
        {
            var signed = Api.Post<XmlSignInfo_Bill>("HoaDon/SignXml", Request(Api.StoreSerial, 92)).XmlData;
            var doc = Api.Xml(signed);
            // Changing the invoice number after signing must make verification fail, and the
            // unsigned sample invoice must also give "False".
            doc.SelectSingleNode("//SHDon").InnerText = "2";

            Assert.Equal("False", Verify(Api.Base64(doc.OuterXml)));
            Assert.Equal("False", Verify(Api.Base64(Api.Invoice)));
        }

        [Theory]
        [InlineData("future date", "Thời gian ký không được phép lớn hơn ngày hiện tại.")]
        [InlineData("unknown serial", "Không tìm thấy chứng thư số hợp lệ 0BADC0DE.")]
        public void SignXmlAnswersAnErrorWithItsMessage(string fault, string message)
        {
            var request = Request(fault == "unknown serial" ? "0BADC0DE" : Api.StoreSerial, 92);
            if (fault == "future date")
                request.SignDate = DateTime.Now.AddHours(1).ToString("dd-MM-yyyy HH:mm:ss");
            var result = Api.Post<XmlSignInfo_Bill>("HoaDon/SignXml", request);

            Assert.Equal(FileStatus.Error, result.Status);
            Assert.Equal(message, result.Message);
            // An error answer carries its message and no XML.
            Assert.Null(result.XmlData);
        }

        [Fact]
        public void SignXmlTakesTheExpiredCertificateForADateWhenItWasValid()
        {
            var request = Request(Api.ExpiredSerial, 92);
            // The sign date is 500 days back, and the test expects the expired certificate to be
            // accepted for it.
            request.SignDate = DateTime.Now.AddDays(-500).ToString("dd-MM-yyyy");

            Assert.Equal(FileStatus.Signed, Api.Post<XmlSignInfo_Bill>("HoaDon/SignXml", request).Status);
        }
    }
}
