// Stand-in for the SignLib library's Office (OOXML) signing class that this program calls.
// It signs for real: an XML-DSig part made with System.Security.Cryptography.Xml.SignedXml
// (rsa-sha256) over a Manifest of the SHA-256 digests of the package parts, added to the
// zip package (System.IO.Compression) with its origin part, relationships and content types.

using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace SignLib
{
    public class OfficeSignature
    {
        private const string RelationshipsNs = "http://schemas.openxmlformats.org/package/2006/relationships";
        private const string ContentTypesNs = "http://schemas.openxmlformats.org/package/2006/content-types";
        private const string SignatureRelBase = "http://schemas.openxmlformats.org/package/2006/relationships/digital-signature/";
        private const string ContentTypesName = "[Content_Types].xml";
        private const string OriginName = "_xmlsignatures/origin.sigs";

        public X509Certificate2 DigitalSignatureCertificate { get; set; }

        public void ApplyDigitalSignature(string inputPath, string outputPath)
        {
            File.WriteAllBytes(outputPath, ApplyDigitalSignature(File.ReadAllBytes(inputPath)));
        }

        public byte[] ApplyDigitalSignature(byte[] package)
        {
            if (DigitalSignatureCertificate == null || !DigitalSignatureCertificate.HasPrivateKey)
            {
                throw new InvalidOperationException("A certificate with a private key is required.");
            }

            using (var stream = new MemoryStream())
            {
                stream.Write(package, 0, package.Length);
                using (var zip = new ZipArchive(stream, ZipArchiveMode.Update, true))
                {
                    var types = Load(zip.GetEntry(ContentTypesName)
                        ?? throw new InvalidDataException("Not an OOXML package: [Content_Types].xml is missing."));
                    int n = 1;
                    while (zip.GetEntry("_xmlsignatures/sig" + n + ".xml") != null)
                    {
                        n++;
                    }
                    string sigName = "_xmlsignatures/sig" + n + ".xml";

                    if (zip.GetEntry(OriginName) == null)
                    {
                        zip.CreateEntry(OriginName);
                        AddRelationship(zip, "_rels/.rels", "origin", OriginName);
                    }
                    AddRelationship(zip, "_xmlsignatures/_rels/origin.sigs.rels", "signature", "sig" + n + ".xml");
                    AddContentType(types, "Default", "Extension", "sigs",
                        "application/vnd.openxmlformats-package.digital-signature-origin");
                    AddContentType(types, "Override", "PartName", "/" + sigName,
                        "application/vnd.openxmlformats-package.digital-signature-xmlsignature+xml");
                    Save(zip, ContentTypesName, types);
                    Save(zip, sigName, CreateSignature(zip, types));
                }
                return stream.ToArray();
            }
        }

        // Builds the signature document: a Manifest with one Reference (SHA-256) per package part
        // outside _xmlsignatures/, inside Object "idPackageObject", which SignedInfo references.
        private XmlDocument CreateSignature(ZipArchive zip, XmlDocument types)
        {
            var doc = new XmlDocument { PreserveWhitespace = true };
            var manifest = doc.CreateElement("Manifest", SignedXml.XmlDsigNamespaceUrl);
            using (var sha = SHA256.Create())
            {
                foreach (var entry in zip.Entries.OrderBy(e => e.FullName, StringComparer.Ordinal).ToList())
                {
                    string name = entry.FullName;
                    if (name.EndsWith("/") || name == ContentTypesName || name.StartsWith("_xmlsignatures/"))
                    {
                        continue;
                    }
                    byte[] digest;
                    using (var part = entry.Open())
                    {
                        digest = sha.ComputeHash(part);
                    }
                    var partReference = new Reference
                    {
                        Uri = "/" + name + "?ContentType=" + ContentTypeOf(types, name),
                        DigestMethod = SignedXml.XmlDsigSHA256Url,
                        DigestValue = digest
                    };
                    manifest.AppendChild(doc.ImportNode(partReference.GetXml(), true));
                }
            }

            var cert = DigitalSignatureCertificate;
            var signedXml = new SignedXml(doc) { SigningKey = cert.GetRSAPrivateKey() };
            signedXml.Signature.Id = "idPackageSignature";
            signedXml.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
            signedXml.AddObject(new DataObject("idPackageObject", null, null, manifest));
            var reference = new Reference("#idPackageObject") { DigestMethod = SignedXml.XmlDsigSHA256Url };
            reference.AddTransform(new XmlDsigC14NTransform());
            signedXml.AddReference(reference);
            var keyInfo = new KeyInfo();
            keyInfo.AddClause(new KeyInfoX509Data(cert));
            signedXml.KeyInfo = keyInfo;
            signedXml.ComputeSignature();
            doc.AppendChild(doc.ImportNode(signedXml.GetXml(), true));
            return doc;
        }

        private static string ContentTypeOf(XmlDocument types, string name)
        {
            var entries = types.DocumentElement.ChildNodes.OfType<XmlElement>().ToList();
            var match = entries.FirstOrDefault(e => e.LocalName == "Override"
                    && string.Equals(e.GetAttribute("PartName"), "/" + name, StringComparison.OrdinalIgnoreCase))
                ?? entries.FirstOrDefault(e => e.LocalName == "Default"
                    && string.Equals(e.GetAttribute("Extension"), Path.GetExtension(name).TrimStart('.'), StringComparison.OrdinalIgnoreCase));
            return match != null ? match.GetAttribute("ContentType") : "application/octet-stream";
        }

        private static void AddContentType(XmlDocument types, string kind, string keyName, string key, string contentType)
        {
            bool exists = types.DocumentElement.ChildNodes.OfType<XmlElement>().Any(e => e.LocalName == kind
                && string.Equals(e.GetAttribute(keyName), key, StringComparison.OrdinalIgnoreCase));
            if (!exists)
            {
                var element = types.CreateElement(kind, ContentTypesNs);
                element.SetAttribute(keyName, key);
                element.SetAttribute("ContentType", contentType);
                types.DocumentElement.AppendChild(element);
            }
        }

        private static void AddRelationship(ZipArchive zip, string relsName, string type, string target)
        {
            var entry = zip.GetEntry(relsName);
            XmlDocument doc;
            if (entry != null)
            {
                doc = Load(entry);
            }
            else
            {
                doc = new XmlDocument { PreserveWhitespace = true };
                doc.AppendChild(doc.CreateElement("Relationships", RelationshipsNs));
            }
            var relationship = doc.CreateElement("Relationship", RelationshipsNs);
            relationship.SetAttribute("Id", "R" + Guid.NewGuid().ToString("N"));
            relationship.SetAttribute("Type", SignatureRelBase + type);
            relationship.SetAttribute("Target", target);
            doc.DocumentElement.AppendChild(relationship);
            Save(zip, relsName, doc);
        }

        private static XmlDocument Load(ZipArchiveEntry entry)
        {
            var doc = new XmlDocument { PreserveWhitespace = true };
            using (var part = entry.Open())
            {
                doc.Load(part);
            }
            return doc;
        }

        private static void Save(ZipArchive zip, string name, XmlDocument doc)
        {
            var entry = zip.GetEntry(name) ?? zip.CreateEntry(name);
            using (var part = entry.Open())
            {
                part.SetLength(0);
                using (var writer = XmlWriter.Create(part, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
                {
                    doc.Save(writer);
                }
            }
        }
    }
}
