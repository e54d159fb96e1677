/*
 * Calls the Core library directly, without the listener. It covers certificate lookup in the
 * current user's store by serial, tax code and date, and Office signing of a small Word package
 * built in memory, given as a Base64 string, a file or a folder. Each signed result is opened as a
 * zip, and its first signature part is verified against the certificate in its KeyInfo. The
 * expected serials come from the environment variables that Api reads, so the store must hold
 * exactly the three certificates they name.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using CyteMex.Core;
using CyteMex.Core.Common;
using CyteMex.Core.Sign;
using Xunit;

namespace CyteMex.Tests
{
    /// <summary>The Core's certificate lookup and Office signing.</summary>
    public class CoreTests
    {
        [Fact]
        public void CertificatesAreFoundBySerialTaxCodeAndDate()
        {
            var serials = new GetListCert().CurrentUserCert().Select(c => c.GetSerialNumberString()).ToList();
            // The expected array is in a fixed order while the found serials are sorted, so the
            // setup must name serials that sort as store, expired, token.
            Assert.Equal(new[] { Api.StoreSerial, Api.ExpiredSerial, Api.TokenSerial }, serials.OrderBy(s => s));
            Assert.Equal(3, DigitalCertificateInfo.GetAll().Count);
            // Tax code 0101234567 matches only the store certificate. A tax code that matches
            // nothing gives an empty collection, not null.
            Assert.Equal(Api.StoreSerial, DigitalCertificateInfo.GetCertificatesFromStore("0101234567").Cast<X509Certificate2>().Single().GetSerialNumberString());
            Assert.Empty(DigitalCertificateInfo.GetCertificatesFromStore("9999999999"));

            // In a semicolon-separated list, the expired serial is dropped without error and only
            // the valid certificate is returned. Compare the next test, where the expired serial
            // stands alone and throws.
            Assert.Single(DigitalCertificateInfo.GetListCert(Api.StoreSerial + ";" + Api.ExpiredSerial, DateTime.Now));
            Assert.Empty(DigitalCertificateInfo.GetListCert("0BADC0DE", DateTime.Now));
            // GetFirstCert answers null, not an exception, for the expired certificate.
            Assert.Null(DigitalCertificateInfo.GetFirstCert(Api.ExpiredSerial, DateTime.Now));
        }

        [Fact]
        public void GetListCertThrowsForAnExpiredCertificateOnly()
        {
            // On its own, the expired serial makes GetListCert throw, with the serial in the
            // exception message.
            var ex = Assert.ThrowsAny<Exception>(() => DigitalCertificateInfo.GetListCert(Api.ExpiredSerial, DateTime.Now));
            Assert.Equal("Chứng thư " + Api.ExpiredSerial + " hết hạn", ex.Message);
        }

        /// <summary>A minimal Word package.</summary>
        public static byte[] Docx()
        {
            using (var ms = new MemoryStream())
            {
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                {
                    // Three parts: content types with Default entries for rels and xml plus an
                    // Override for the main document, root relationships pointing at that
                    // document, and a one-paragraph document. OfficeSignature throws
                    // InvalidDataException for a package without [Content_Types].xml.
                    Entry(zip, "[Content_Types].xml", "<?xml version=\"1.0\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>");
                    Entry(zip, "_rels/.rels", "<?xml version=\"1.0\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>");
                    Entry(zip, "word/document.xml", "<?xml version=\"1.0\"?><w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body><w:p><w:r><w:t>Hợp đồng</w:t></w:r></w:p></w:body></w:document>");
                }
                // The bytes are taken only after the archive is disposed, because the zip's
                // central directory is written on dispose. leaveOpen true keeps the stream
                // readable after that.
                return ms.ToArray();
            }
        }

        private static void Entry(ZipArchive zip, string name, string text)
        {
            using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
                writer.Write(text);
        }

        /// <summary>The package's signature part verifies against the certificate that signed it.</summary>
        public static void AssertSignedBy(byte[] package, string serial)
        {
            using (var zip = new ZipArchive(new MemoryStream(package)))
            {
                var doc = new XmlDocument { PreserveWhitespace = true };
                // Only sig1.xml is checked: the first signature part, as the signer names it in a
                // package that has none yet.
                doc.Load(zip.GetEntry("_xmlsignatures/sig1.xml").Open());
                var signedXml = new SignedXml(doc);
                signedXml.LoadXml(doc.DocumentElement);
                // KeyInfo must carry exactly one X509Data holding exactly one certificate, or
                // Single throws.
                var cert = signedXml.KeyInfo.OfType<KeyInfoX509Data>().Single().Certificates.Cast<X509Certificate2>().Single();
                Assert.Equal(serial, cert.GetSerialNumberString());
                // With true, only the signature value and references are verified, not the
                // certificate's chain or validity.
                Assert.True(signedXml.CheckSignature(cert, true));
            }
        }

        [Fact]
        public void SignOfficeBase64SignsThePackage()
        {
            string message = "";
            var office = new OfficeSign();
            // Signs once by serial and once with a certificate looked up by that serial. Both
            // results must verify against the store certificate.
            string bySerial = office.SignOfficeBase64(Convert.ToBase64String(Docx()), DateTime.Now, ref message, Api.StoreSerial);
            string byCert = office.SignOfficeBase64(Convert.ToBase64String(Docx()), DigitalCertificateInfo.GetFirstCert(Api.StoreSerial, DateTime.Now), ref message);

            AssertSignedBy(Convert.FromBase64String(bySerial), Api.StoreSerial);
            AssertSignedBy(Convert.FromBase64String(byCert), Api.StoreSerial);
            // Re-signing with an unknown serial answers null and leaves the reason in message,
            // which all three calls share.
            Assert.Null(office.SignOfficeBase64(bySerial, DateTime.Now, ref message, "0BADC0DE"));
            Assert.Equal("Không tìm thấy chứng thư số. Vui lòng kiểm tra lại", message);
        }

        [Fact]
        public void SignOfficeLinkAndFolderWriteSignedFilesWhereTheNamesSay()
        {
            string dir = Api.TempDir();
            string saveDir = Api.TempDir();
            File.WriteAllBytes(Path.Combine(dir, "hopdong.docx"), Docx());
            Directory.CreateDirectory(Path.Combine(dir, "con"));
            // bang.xlsx holds the same Word bytes; the folder test expects it to be signed
            // whatever its extension.
            File.WriteAllBytes(Path.Combine(dir, "con", "bang.xlsx"), Docx());
            string message = "";
            // Built with a tax code, so the certificate is picked by that code rather than by
            // serial.
            var office = new OfficeSign("0101234567");

            // With a null second argument, the signed copy is written beside the source and named
            // stem, underscore, current hour and minute, then _signed and the extension. At 14:05
            // that gives hopdong_1405_signed.docx.
            string signed = office.SignOfficeLink(Path.Combine(dir, "hopdong.docx"), null, ref message);
            Assert.Equal(Path.Combine(dir, "hopdong_" + DateTime.Now.ToString("HHmm") + "_signed.docx"), signed);
            AssertSignedBy(File.ReadAllBytes(signed), Api.StoreSerial);
            // Deleted so that the folder holds only the two source files when it is signed as a
            // whole.
            File.Delete(signed);

            // 0 means success. The file in the subfolder con is signed too, and both results land
            // directly in saveDir, which GetFiles reads without recursion.
            Assert.Equal(0, office.SignOfficeFolder(dir, saveDir, ref message));
            var files = Directory.GetFiles(saveDir).Select(Path.GetFileName).OrderBy(f => f).ToArray();
            // Only the text up to the first underscore is compared, because the rest of each name
            // carries the time.
            Assert.Equal(new[] { "bang_", "hopdong_" }, files.Select(f => f.Substring(0, f.IndexOf('_') + 1)));
            Assert.All(files, f => AssertSignedBy(File.ReadAllBytes(Path.Combine(saveDir, f)), Api.StoreSerial));
        }

        [Fact]
        public void SignOfficeFolderAnswersOneForAnEmptyFolderOrNoCertificate()
        {
            string message = "";
            // An empty folder with a matching certificate gives 1 and the message about finding no
            // file.
            Assert.Equal(1, new OfficeSign("0101234567").SignOfficeFolder(Api.TempDir(), null, ref message));
            Assert.Equal("Không tìm thấy file Xml trong thư mục", message);
            // With an unknown tax code and an empty folder, the missing certificate is the failure
            // reported.
            Assert.Equal(1, new OfficeSign("9999999999").SignOfficeFolder(Api.TempDir(), null, ref message));
            Assert.Equal("Không tìm thấy chứng thư số. Vui lòng kiểm tra lại", message);
            // With no tax code and a bare file name, SignOfficeLink answers null.
            Assert.Null(new OfficeSign().SignOfficeLink("hopdong.docx", null, ref message));
        }
    }
}
