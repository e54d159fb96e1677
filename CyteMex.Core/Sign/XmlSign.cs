/*
 * Signs invoice-style XML with enveloped XML digital signatures, and checks such signatures; the
 * XML arrives and leaves as Base64 of UTF-8 text. SignPKCS and SignXml switch on the tt number to
 * one of four layouts. SignPKCS routes to variants that hand a SignedSession to Pkcs11SignedXml,
 * and SignXml routes to variants that sign through SignedXml with an X509Certificate2's private
 * key. Each variant loads the document with whitespace preserved and picks what to sign and where
 * the Signature goes. It then adds a same-document reference with the enveloped-signature
 * transform, plus KeyInfo holding the RSA key value and the certificate, computes, appends and
 * re-encodes the whole document. XacThucXML verifies the last Signature element against the
 * certificates in its KeyInfo.
 */
using System;
using System.Text;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Security.Cryptography.Pkcs;
using System.Diagnostics;
using System.IO;
using System.Xml.Serialization;
using CyteMex.Core.Common;
using log4net;

namespace CyteMex.Core.Sign
{
    /// <summary>
    /// Instances carry no state of their own; each call builds and discards its own XmlDocument and
    /// signer, so one instance can serve repeated calls.
    /// </summary>
    public class XmlSign
    {
        /// <summary>
        /// Logger named after the bare class name; here it only writes Debug lines tracing which tt
        /// branch ran.
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger(typeof(XmlSign).Name);

        public XmlSign()
        { }

        /// <summary>
        /// Dispatches on tt: 92, 32, 68 and 78 each have a variant, and any other value falls back
        /// to the 92 variant. nodeToSign_Name, signNode_Name and signDate reach only the 78
        /// variant; the others ignore them.
        /// </summary>
        public string SignPKCS(string fileData, int typeSign, SignedSession session, int tt,
                               string nodeToSign_Name, string signNode_Name, DateTime signDate)
        {
            _logger.Debug("SignPKCS TT = " + tt);
            switch (tt)
            {
                case 92:
                    return SignPkcs92(fileData, typeSign, session);
                case 32:
                    return SignPkcs32(fileData, typeSign, session);
                case 68:
                    return SignPkcs68(fileData, typeSign, session);
                case 78:
                    return SignPkcs78(fileData, typeSign, session, signDate, nodeToSign_Name, signNode_Name);
                default:
                    return SignPkcs92(fileData, typeSign, session);
            }
        }
        /// <summary>
        /// Signs the first DLHDon element and stores the Signature under root/DSCKS/NBan when
        /// typeSign is 1, otherwise under root/DSCKS/NMua, creating either level when absent. No
        /// Signature Id and no SigningTime object are set here, unlike SignXmlTT92.
        /// </summary>
        private string SignPkcs92(string fileData, int typeSign, SignedSession session)
        {
            string DSCKS = "DSCKS";
            string NBan = "NBan";
            string NMua = "NMua";
            string DLHDon = "DLHDon";
            // PreserveWhitespace keeps the input's whitespace text nodes, so the signed content
            // and the returned bytes keep the original layout rather than a whitespace-stripped
            // copy.
            XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String(fileData)));

            // A bare name passed to SelectSingleNode looks only at direct children of the root, so
            // a DSCKS deeper in the tree is not reused and a new one is appended to the root.
            XmlNode dscksNode = doc.DocumentElement.SelectSingleNode(DSCKS);
            if (dscksNode == null)
            {
                dscksNode = doc.CreateNode(XmlNodeType.Element, DSCKS, "");
                doc.DocumentElement.AppendChild(dscksNode);
            }

            // typeSign 1 selects NBan; every other value, not only 2, selects NMua.
            XmlNode signatureNode = dscksNode.SelectSingleNode(typeSign == 1 ? NBan : NMua); //"NBan";
            if (signatureNode == null)
            {
                signatureNode = doc.CreateNode(XmlNodeType.Element, typeSign == 1 ? NBan : NMua, "");
                dscksNode.AppendChild(signatureNode);
            }

            // Item(0) is the first DLHDon in document order at any depth; it must exist, since the
            // signing context is built from it.
            XmlNode signNode = doc.GetElementsByTagName(DLHDon).Item(0); //"DLHDon" DU LIEU HOA DON

            // The session takes the place of a SigningKey; no private key object is set in the
            // PKCS variants.
            Pkcs11SignedXml signedXml = new Pkcs11SignedXml((XmlElement)signNode, session);

            Reference reference = new Reference();
            // An empty URI is a same-document reference. The enveloped-signature transform removes
            // the Signature element holding it from the digested content, so appending that
            // Signature to the document afterwards leaves the digest valid. The transform is built
            // with includeComments set to true.
            reference.Uri = "";
            XmlDsigEnvelopedSignatureTransform xmlDsigEnvelopedSignatureTransform = new XmlDsigEnvelopedSignatureTransform(true);
            reference.AddTransform(xmlDsigEnvelopedSignatureTransform);

            // KeyInfo lists the public key as an RSAKeyValue ahead of the X509Data holding the
            // certificate; XacThucXML later reads only the X509Data clause.
            KeyInfo keyInfo = new KeyInfo();
            KeyInfoX509Data keyInfodata = new KeyInfoX509Data(session.Certificate);
            RSACryptoServiceProvider rsaKey = (RSACryptoServiceProvider)session.Certificate.PublicKey.Key;
            RSAKeyValue keyValue = new RSAKeyValue(rsaKey);
            keyInfo.AddClause(keyValue);
            keyInfo.AddClause(keyInfodata);
            signedXml.KeyInfo = keyInfo;
            signedXml.AddReference(reference);

            // ComputeSignature must follow AddReference and the KeyInfo assignment, because it
            // digests the referenced content and then signs SignedInfo. GetXml returns a Signature
            // element from another owner document, so it is imported before being appended.
            signedXml.ComputeSignature();
            signatureNode.AppendChild(doc.ImportNode(signedXml.GetXml(), true));

            // The whole document, not just DLHDon, is serialized and returned as Base64 of its
            // UTF-8 bytes, mirroring the input encoding.
            byte[] orgData = Encoding.UTF8.GetBytes(doc.OuterXml);
            string data64 = Convert.ToBase64String(orgData);
            return data64;
        }

        /// <summary>
        /// Signs the whole document rather than a chosen element and appends the Signature as the
        /// last child of the root; this layout has no DSCKS container. The Signature Id is seller
        /// for typeSign 1, buyer for 2, and absent for any other value.
        /// </summary>
        private string SignPkcs32(string fileData, int typeSign, SignedSession session)
        {
            var appdata = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

            // The decoded bytes are written to a GUID-named file under the user's ApplicationData
            // folder and parsed from there.
            string infilepath = Path.Combine(appdata, Guid.NewGuid().ToString());
            XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
            File.WriteAllBytes(infilepath, Convert.FromBase64String(fileData));
            // The finally block deletes the file whether or not loading succeeds.
            try
            {
                // Loading through a reader on the raw bytes lets the parser detect the encoding
                // from a byte order mark or the XML declaration, instead of assuming UTF-8 as
                // SignPkcs92 does.
                using (XmlReader xreader = XmlReader.Create(infilepath))
                {
                    doc.Load(xreader);
                }
            }
            finally
            {
                File.Delete(infilepath);
            }
            // Label is copied from the session onto the signer; this is the only PKCS variant that
            // sets it.
            Pkcs11SignedXml signedXml = new Pkcs11SignedXml(doc, session)
            {                
                Label = session.Label
            };
            if (typeSign == 1)
                signedXml.Signature.Id = "seller";
            if (typeSign == 2)
                signedXml.Signature.Id = "buyer";

            KeyInfo keyInfo = new KeyInfo();
            KeyInfoX509Data keyInfodata = new KeyInfoX509Data(session.Certificate);
            RSAKeyValue rsafor = new RSAKeyValue((RSA)session.Certificate.PublicKey.Key);

            keyInfo.AddClause(rsafor);
            keyInfo.AddClause(keyInfodata);
            signedXml.KeyInfo = keyInfo;

            Reference reference = new Reference();
            // Empty URI plus the enveloped transform covers the whole document minus this
            // Signature, which is appended to the root only after signing.
            reference.Uri = "";
            XmlDsigEnvelopedSignatureTransform xmlDsigEnvelopedSignatureTransform = new XmlDsigEnvelopedSignatureTransform(true);
            reference.AddTransform(xmlDsigEnvelopedSignatureTransform);
            signedXml.AddReference(reference);

            signedXml.ComputeSignature();
            XmlElement xmlDigitalSignature = signedXml.GetXml();
            // Appended as the root's last child; the enveloped transform excludes it again when a
            // verifier recomputes the digest.
            doc.DocumentElement.AppendChild(doc.ImportNode(xmlDigitalSignature, true));

            byte[] orgData = Encoding.UTF8.GetBytes(doc.OuterXml);
            string data64 = Convert.ToBase64String(orgData);
            return data64;
        }

        /// <summary>
        /// Same DSCKS/NBan-or-NMua placement and DLHDon target as SignPkcs92, but the XML is parsed
        /// from a temporary file and the Signature Id follows typeSign.
        /// </summary>
        private string SignPkcs68(string fileData, int typeSign, SignedSession session)
        {
            string DSCKS = "DSCKS";
            string NBan = "NBan";
            string NMua = "NMua";
            string DLHDon = "DLHDon";
            var appdata = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

            string infilepath = appdata + Guid.NewGuid().ToString(); ;

            XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
            // The file exists only while it is loaded; the finally block deletes it even when
            // parsing throws.
            File.WriteAllBytes(infilepath, Convert.FromBase64String(fileData));
            try
            {
                using (XmlReader xreader = XmlReader.Create(infilepath))
                {
                    doc.Load(xreader);
                }
            }
            finally
            {
                File.Delete(infilepath);
            }
            // Looks only among the root's direct children, as in SignPkcs92.
            XmlNode dscksNode = doc.DocumentElement.SelectSingleNode(DSCKS);
            if (dscksNode == null)
            {
                dscksNode = doc.CreateNode(XmlNodeType.Element, DSCKS, "");
                doc.DocumentElement.AppendChild(dscksNode);
            }

            XmlNode signatureNode = dscksNode.SelectSingleNode(typeSign == 1 ? NBan : NMua); //"NBan";
            if (signatureNode == null)
            {
                signatureNode = doc.CreateNode(XmlNodeType.Element, typeSign == 1 ? NBan : NMua, "");
                dscksNode.AppendChild(signatureNode);
            }

            XmlNode signNode = doc.GetElementsByTagName(DLHDon).Item(0); //"DLHDon" DU LIEU HOA DON

            Pkcs11SignedXml signedXml = new Pkcs11SignedXml((XmlElement)signNode, session);

            // Ids follow typeSign exactly: typeSign 3 gets no Id yet still lands under NMua.
            if (typeSign == 1)
                signedXml.Signature.Id = "seller";
            if (typeSign == 2)
                signedXml.Signature.Id = "buyer";
            Reference reference = new Reference();
            reference.Uri = "";
            XmlDsigEnvelopedSignatureTransform xmlDsigEnvelopedSignatureTransform = new XmlDsigEnvelopedSignatureTransform(true);
            reference.AddTransform(xmlDsigEnvelopedSignatureTransform);

            KeyInfo keyInfo = new KeyInfo();
            KeyInfoX509Data keyInfodata = new KeyInfoX509Data(session.Certificate);
            RSACryptoServiceProvider rsaKey = (RSACryptoServiceProvider)session.Certificate.PublicKey.Key;
            RSAKeyValue keyValue = new RSAKeyValue(rsaKey);
            keyInfo.AddClause(keyValue);
            keyInfo.AddClause(keyInfodata);
            signedXml.KeyInfo = keyInfo;
            signedXml.AddReference(reference);

            signedXml.ComputeSignature();

            // The Signature is imported into NBan or NMua here, before the document is serialized
            // below, so the returned XML contains it.
            signatureNode.AppendChild(doc.ImportNode(signedXml.GetXml(), true));

            XmlElement xmlDigitalSignature = signedXml.GetXml();
            signedXml.LoadXml(xmlDigitalSignature);

            signedXml.SignedInfo.References.Clear();
            signedXml.ComputeSignature();

            byte[] orgData = Encoding.UTF8.GetBytes(doc.OuterXml);
            string data64 = Convert.ToBase64String(orgData);

            return data64;
        }

        /// <summary>
        /// Signs the first element named nodeToSign_Name and appends the Signature to the node that
        /// signNode_Name selects; that node is not created when missing. The Signature always gets
        /// Id proid, with one reference to the signed element and one to the SigningTime object.
        /// </summary>
        private string SignPkcs78(string fileData, int typeSign, SignedSession session, DateTime signDate, string nodeToSign_Name, string signNode_Name)
        {
            _logger.Debug("SignPkcs78");
            string nodesigned = nodeToSign_Name; // "HDon";

            XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String(fileData)));

            // signNode_Name is evaluated as an XPath from the document node, so a path starting at
            // the root element, such as A/B/C, is expected; it must match an existing node.
            XmlNode signatureNode = doc.SelectSingleNode(signNode_Name);

            XmlNode signNode = doc.GetElementsByTagName(nodesigned).Item(0);
            // GetAttribute returns an empty string when there is no Id attribute. Only the exact
            // spelling Id is read here, while SignXmlTT78 also tries id and ID.
            string signId = ((XmlElement)signNode).GetAttribute("Id");
            Pkcs11SignedXml signedXml = new Pkcs11SignedXml((XmlElement)signNode, session);

            // The fixed Id proid matches the Target that AddSignaturePropertyTT78Pkcs writes into
            // its SignatureProperty.
            signedXml.Signature.Id = "proid";

            // The SigningTime DataObject must be added before ComputeSignature so that
            // reference1's #SigningTime resolves to this object's Id.
            AddSignaturePropertyTT78Pkcs(doc, signedXml, session.Certificate, signDate);

            Reference reference = new Reference();
            // With an Id of inv1 the reference is #inv1; with none it falls back to the empty,
            // whole-document reference.
            reference.Uri = string.IsNullOrWhiteSpace(signId) ? "" : "#" + signId;

            XmlDsigEnvelopedSignatureTransform xmlDsigEnvelopedSignatureTransform = new XmlDsigEnvelopedSignatureTransform(true);
            reference.AddTransform(xmlDsigEnvelopedSignatureTransform);

            Reference reference1 = new Reference();
            // Points at the DataObject whose Id is SigningTime, so the signing time is covered by
            // the signature. The same transform instance is attached to both references.
            reference1.Uri = "#SigningTime";
            reference1.AddTransform(xmlDsigEnvelopedSignatureTransform);

            KeyInfo keyInfo = new KeyInfo();
            KeyInfoX509Data keyInfodata = new KeyInfoX509Data(session.Certificate);
            // The subject name is added next to the certificate in X509Data, which the 92, 32 and
            // 68 variants do not do.
            keyInfodata.AddSubjectName(session.Certificate.Subject);
            RSACryptoServiceProvider rsaKey = (RSACryptoServiceProvider)session.Certificate.PublicKey.Key;
            RSAKeyValue keyValue = new RSAKeyValue(rsaKey);
            keyInfo.AddClause(keyValue);
            keyInfo.AddClause(keyInfodata);
            signedXml.KeyInfo = keyInfo;
            signedXml.AddReference(reference);

            signedXml.AddReference(reference1);

            signedXml.ComputeSignature();
            signatureNode.AppendChild(doc.ImportNode(signedXml.GetXml(), true));

            byte[] orgData = Encoding.UTF8.GetBytes(doc.OuterXml);
            string data64 = Convert.ToBase64String(orgData);
            return data64;

        }

        /// <summary>
        /// Attaches an Object holding SignatureProperties (Id TimeStamp) with one
        /// SignatureProperty, whose Target is empty, wrapping a SigningTime. The DataObject gets no
        /// Id, so no Reference can address it.
        /// </summary>
        private void AddSignatureProperty(XmlDocument doc, SignedXml signedXml, X509Certificate2 cert, DateTime signDate)
        {
            // The Object element is only a scratch parent. SelectNodes below hands its
            // SignatureProperties child to the DataObject, which writes its own Object wrapper
            // into the Signature.
            XmlElement objectElement = doc.CreateElement("Object", null);

            XmlElement signatureProperties = doc.CreateElement(string.Empty, "SignatureProperties", string.Empty);
            XmlElement signatureProperty = doc.CreateElement(string.Empty, "SignatureProperty", string.Empty);
            
            objectElement.AppendChild(signatureProperties);

            signatureProperties.SetAttribute("Id", "TimeStamp");
            signatureProperty.SetAttribute("Target", "");
            signatureProperties.AppendChild(signatureProperty);

            XmlElement signingTime = doc.CreateElement(string.Empty, "SigningTime", "");
            // Formatted with a literal T and a 24-hour clock, without fractional seconds or a time
            // zone offset, so signDate's Kind is not recorded.
            signingTime.InnerText = signDate.ToString("yyyy-MM-ddTHH:mm:ss");
            signatureProperty.AppendChild(signingTime);

            signedXml.AddObject(new DataObject()
            {
                Data = objectElement.SelectNodes("SignatureProperties")
            });
        }
        /// <summary>
        /// Same structure as AddSignatureProperty, with every Id derived from signatureid. For
        /// HDonDSCKSNBanabc, the SignatureProperties Id is HDonDSCKSNBanabcSigProps, the Target is
        /// #HDonDSCKSNBanabc and the DataObject Id is HDonDSCKSNBanabcSigningTime, which
        /// SignXmlTT78's second reference points at.
        /// </summary>
        private void AddSignaturePropertyTT78(XmlDocument doc, SignedXml signedXml, X509Certificate2 cert, DateTime signDate, string signatureid)
        {
            XmlElement objectElement = doc.CreateElement("Object", null);

            XmlElement signatureProperties = doc.CreateElement(string.Empty, "SignatureProperties", string.Empty);

            signatureProperties.SetAttribute("Id", $"{signatureid}SigProps");

            objectElement.AppendChild(signatureProperties);
            XmlElement signatureProperty = doc.CreateElement(string.Empty, "SignatureProperty", string.Empty);
            // A blank signatureid targets #proid, the Id SignXmlTT78 gives the Signature in that
            // case.
            signatureProperty.SetAttribute("Target", string.IsNullOrWhiteSpace(signatureid) ? "#proid" : "#" + signatureid);
            signatureProperties.AppendChild(signatureProperty);

            // SigningTime gets a namespace of its own here, unlike the other two helpers, which
            // leave it without one.
            XmlElement signingTime = doc.CreateElement(string.Empty, "SigningTime", "http://example.org/#signatureProperties");
            signingTime.InnerText = signDate.ToString("yyyy-MM-ddTHH:mm:ss");
            signatureProperty.AppendChild(signingTime);

            // The Id must equal the fragment SignXmlTT78 builds for reference1; changing one
            // without the other leaves that reference unresolvable.
            signedXml.AddObject(new DataObject()
            {
                Id = signatureid + "SigningTime",
                Data = objectElement.SelectNodes("SignatureProperties")
            });
        }
        /// <summary>
        /// Fixed-Id form used by SignPkcs78: SignatureProperties Id SigProps, Target #proid and
        /// DataObject Id SigningTime. These match the Signature Id and the #SigningTime reference
        /// set there.
        /// </summary>
        private void AddSignaturePropertyTT78Pkcs(XmlDocument doc, SignedXml signedXml, X509Certificate2 cert, DateTime signDate)
        {
            XmlElement objectElement = doc.CreateElement("Object", null);

            XmlElement signatureProperties = doc.CreateElement("SignatureProperties");
            signatureProperties.SetAttribute("Id", $"SigProps");

            objectElement.AppendChild(signatureProperties);

            XmlElement signatureProperty = doc.CreateElement(string.Empty, "SignatureProperty", string.Empty);
            signatureProperty.SetAttribute("Target", "#proid");
            signatureProperties.AppendChild(signatureProperty);
            XmlElement signingTime = doc.CreateElement(string.Empty, "SigningTime", string.Empty);
            signingTime.InnerText = signDate.ToString("yyyy-MM-ddTHH:mm:ss");
            signatureProperty.AppendChild(signingTime);

            signedXml.AddObject(new DataObject()
            {
                Id = "SigningTime",
                Data = objectElement.SelectNodes("SignatureProperties")
            });
        }
        /// <summary>
        /// Certificate-key counterpart of SignPkcs92, with the same DSCKS/NBan-or-NMua placement
        /// and DLHDon target. It also attaches a SigningTime object from AddSignatureProperty that
        /// no reference points at. No Signature Id is set.
        /// </summary>
        private string SignXmlTT92(X509Certificate2 cert, string fileData, int typeSign, DateTime signDate, ref string message)
        {
            _logger.Debug("SignXmlTT92");
            string DSCKS = "DSCKS";
            string NBan = "NBan";
            string NMua = "NMua";
            string DLHDon = "DLHDon";
            XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String(fileData)));
            XmlNode dscksNode = doc.DocumentElement.SelectSingleNode(DSCKS);
            if (dscksNode == null)
            {
                dscksNode = doc.CreateNode(XmlNodeType.Element, DSCKS, "");
                doc.DocumentElement.AppendChild(dscksNode);
            }
            XmlNode signatureNode = dscksNode.SelectSingleNode(typeSign == 1 ? NBan: NMua); //"NBan";
            if (signatureNode == null)
            {
                signatureNode = doc.CreateNode(XmlNodeType.Element, typeSign == 1 ? NBan : NMua, "");
                dscksNode.AppendChild(signatureNode);
            }

            XmlNode signNode = doc.GetElementsByTagName(DLHDon).Item(0); //"DLHDon" DU LIEU HOA DON

            // cert must carry a usable private key, because SigningKey is the key ComputeSignature
            // signs with.
            SignedXml signedXml = new SignedXml((XmlElement)signNode) { SigningKey = cert.PrivateKey };

            // The object is attached before ComputeSignature, so it is emitted inside the
            // Signature element.
            AddSignatureProperty(doc, signedXml, cert, signDate);

            Reference reference = new Reference();
            reference.Uri = "";

            XmlDsigEnvelopedSignatureTransform xmlDsigEnvelopedSignatureTransform = new XmlDsigEnvelopedSignatureTransform(true);
            reference.AddTransform(xmlDsigEnvelopedSignatureTransform);

            KeyInfo keyInfo = new KeyInfo();
            KeyInfoX509Data keyInfodata = new KeyInfoX509Data(cert);
            RSACryptoServiceProvider rsaKey = (RSACryptoServiceProvider)cert.PublicKey.Key;
            RSAKeyValue keyValue = new RSAKeyValue(rsaKey);
            keyInfo.AddClause(keyValue);
            keyInfo.AddClause(keyInfodata);
            signedXml.KeyInfo = keyInfo;
            signedXml.AddReference(reference);

            signedXml.ComputeSignature();

            signatureNode.AppendChild(doc.ImportNode(signedXml.GetXml(), true));
            byte[] orgData = Encoding.UTF8.GetBytes(doc.OuterXml);
            string data64 = Convert.ToBase64String(orgData);

            return data64;

        }

        /// <summary>
        /// Ky XML theo thong tu tt (92, 68, 32, 78)
        /// </summary>
        public string SignXml(X509Certificate2 cert, string fileData, int typeSign, 
                              DateTime signDate, int tt, ref string message,
                              string nodeToSign_Name, string signNode_Name)
        {
            // Routes by tt like SignPKCS: 92, 68, 32 and 78 have their own variants and any other
            // value uses the 92 layout. Only 78 uses nodeToSign_Name and signNode_Name; only 92
            // and 78 use signDate.
            _logger.Debug("SignXml CSP TT = " + tt);
            switch (tt)
            {                
                case 92:
                    return SignXmlTT92(cert, fileData, typeSign, signDate, ref message);                    
                case 68:
                    return SignXmlTT68(cert, fileData, typeSign, ref message);
                case 32:
                    return SignXmlTT32(cert, fileData, typeSign, ref message);
                case 78:
                    return SignXmlTT78(cert, fileData, typeSign, signDate, ref message, nodeToSign_Name, signNode_Name);
                default:
                    return SignXmlTT92(cert, fileData, typeSign, signDate, ref message);
            }
           
        }

        /// <summary>
        /// Certificate-key counterpart of SignPkcs32: the whole document is signed and the
        /// Signature appended to the root, with Id seller or buyer for typeSign 1 or 2.
        /// </summary>
        private string SignXmlTT32(X509Certificate2 cert, string fileData, int typeSign, ref string message)
        {
            var appdata = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

            string infilepath = Path.Combine(appdata, Guid.NewGuid().ToString());
            XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
            File.WriteAllBytes(infilepath, Convert.FromBase64String(fileData));
            // The temporary file is removed in the finally block even if parsing fails.
            try
            {
                using (XmlReader xreader = XmlReader.Create(infilepath))
                {
                    doc.Load(xreader);
                }
            }
            finally
            {
                File.Delete(infilepath);
            }

            // Built on the XmlDocument itself, so the empty-URI reference and the enveloped
            // transform apply to the whole document.
            SignedXml signedXml = new SignedXml(doc) { SigningKey = cert.PrivateKey };

            if (typeSign == 1)
                signedXml.Signature.Id = "seller";
            if (typeSign == 2)
                signedXml.Signature.Id = "buyer";

            KeyInfo keyInfo = new KeyInfo();
            KeyInfoX509Data keyInfodata = new KeyInfoX509Data(cert);
            RSAKeyValue keyValue = new RSAKeyValue((RSA)cert.PublicKey.Key);
            keyInfo.AddClause(keyValue);
            keyInfo.AddClause(keyInfodata);
            signedXml.KeyInfo = keyInfo;

            Reference reference = new Reference();
            reference.Uri = "";
            XmlDsigEnvelopedSignatureTransform xmlDsigEnvelopedSignatureTransform = new XmlDsigEnvelopedSignatureTransform(true);
            reference.AddTransform(xmlDsigEnvelopedSignatureTransform);
            signedXml.AddReference(reference);

            signedXml.ComputeSignature();
            XmlElement xmlDigitalSignature = signedXml.GetXml();
            doc.DocumentElement.AppendChild(doc.ImportNode(xmlDigitalSignature, true));

            byte[] orgData = Encoding.UTF8.GetBytes(doc.OuterXml);
            string data64 = Convert.ToBase64String(orgData);
            return data64;
        }
        /// <summary>
        /// Certificate-key counterpart of SignPkcs68: file-based loading, DSCKS/NBan-or-NMua
        /// placement, DLHDon target, and a Signature Id of seller or buyer for typeSign 1 or 2.
        /// </summary>
        private string SignXmlTT68(X509Certificate2 cert, string fileData, int typeSign, ref string message)
        {
            string DSCKS = "DSCKS";
            string NBan = "NBan";
            string NMua = "NMua";
            string DLHDon = "DLHDon";
            var appdata = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            
            string infilepath = appdata + Guid.NewGuid().ToString(); ;
            
            XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
            File.WriteAllBytes(infilepath, Convert.FromBase64String(fileData));
            // The temporary file is removed in the finally block whatever happens during loading.
            try
            {
                using (XmlReader xreader = XmlReader.Create(infilepath))
                {
                    doc.Load(xreader);
                }
            }
            finally
            {
                File.Delete(infilepath);
            }
            XmlNode dscksNode = doc.DocumentElement.SelectSingleNode(DSCKS);
            if (dscksNode == null)
            {
                dscksNode = doc.CreateNode(XmlNodeType.Element, DSCKS, "");
                doc.DocumentElement.AppendChild(dscksNode);
            }

            XmlNode signatureNode = dscksNode.SelectSingleNode(typeSign == 1 ? NBan : NMua); //"NBan";
            if (signatureNode == null)
            {
                signatureNode = doc.CreateNode(XmlNodeType.Element, typeSign == 1 ? NBan : NMua, "");
                dscksNode.AppendChild(signatureNode);
            }

            XmlNode signNode = doc.GetElementsByTagName(DLHDon).Item(0); //"DLHDon" DU LIEU HOA DON

            SignedXml signedXml = new SignedXml((XmlElement)signNode) { SigningKey = cert.PrivateKey };

            // typeSign 1 gives seller and 2 gives buyer; other values leave the Signature without
            // an Id.
            if (typeSign == 1)
                signedXml.Signature.Id = "seller";
            if (typeSign == 2)
                signedXml.Signature.Id = "buyer";
            Reference reference = new Reference();
            reference.Uri = "";
            XmlDsigEnvelopedSignatureTransform xmlDsigEnvelopedSignatureTransform = new XmlDsigEnvelopedSignatureTransform(true);
            reference.AddTransform(xmlDsigEnvelopedSignatureTransform);

            KeyInfo keyInfo = new KeyInfo();
            KeyInfoX509Data keyInfodata = new KeyInfoX509Data(cert);
            RSACryptoServiceProvider rsaKey = (RSACryptoServiceProvider)cert.PublicKey.Key;
            RSAKeyValue keyValue = new RSAKeyValue(rsaKey);
            keyInfo.AddClause(keyValue);
            keyInfo.AddClause(keyInfodata);
            signedXml.KeyInfo = keyInfo;
            signedXml.AddReference(reference);

            signedXml.ComputeSignature();

            signatureNode.AppendChild(doc.ImportNode(signedXml.GetXml(), true));

            byte[] orgData = Encoding.UTF8.GetBytes(doc.OuterXml);
            string data64 = Convert.ToBase64String(orgData);

            return data64;
        }
        /// <summary>
        /// Reports whether the root element is HDon. A bare name passed to SelectSingleNode on the
        /// document node tests only the root, so at most one lookup can match; a root of invoice,
        /// or any other name, gives false. Any failure, including bad Base64 or malformed XML, is
        /// rethrown as an XmlException carrying the original message and inner exception.
        /// </summary>
        private bool CheckXmlTT68(string fileData)
        {
            XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
            try
            {
                using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(fileData)))
                {
                    doc.Load(ms);
                    XmlNode assetsNode = doc.SelectSingleNode("invoice");
                    XmlNode assetsunsign = doc.SelectSingleNode("HDon");
                    if (assetsNode != null && assetsunsign == null)
                    {
                        return false;
                    }
                    else
                        if (assetsNode == null && assetsunsign != null)
                    {
                        return true;
                    }
                    return false;
                }
            }
            catch (Exception ex)
            {
                throw new XmlException(ex.Message, ex);
            }
        }
        /// <summary>
        /// Signs the first element named nodeToSign_Name with the certificate key and appends the
        /// Signature to the node that signNode_Name selects. The Signature Id and the SigningTime
        /// Ids come from signNode_Name plus the element's id, which keeps them distinct when either
        /// differs.
        /// </summary>
        private string SignXmlTT78(X509Certificate2 cert, string fileData, int typeSign, DateTime signDate, ref string message,
                                   string nodeToSign_Name, string signNode_Name)
        {
            _logger.Debug("SignXmlTT78");
            string nodesigned = nodeToSign_Name; // fkey tthdon;

           
            XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String(fileData)));
                       

            // Evaluated as an XPath from the document node; the node must already exist, because
            // it is not created here.
            XmlNode signatureNode = doc.SelectSingleNode(signNode_Name);

            XmlNode signNode = doc.GetElementsByTagName(nodesigned).Item(0);
            string signId = "";
            // The element's id is read as id, then Id, then ID, taking the first non-blank value.
            // A missing element, or one without attributes, leaves signId empty.
            if (signNode != null && signNode.Attributes?.Count > 0)
            { 
                signId = signNode.Attributes.GetNamedItem("id")?.Value;
                signId = string.IsNullOrWhiteSpace(signId) ? signNode.Attributes.GetNamedItem("Id")?.Value : signId;
                signId = string.IsNullOrWhiteSpace(signId) ? signNode.Attributes.GetNamedItem("ID")?.Value : signId;
            }
            
            // Slashes, backslashes and spaces are stripped from signNode_Name before the id is
            // appended: HDon/DSCKS/NBan with element id abc gives HDonDSCKSNBanabc. A null
            // signNode_Name yields just signId.
            string signatureid = signNode_Name?.Replace("/","").Replace("\\","").Replace(" ","") + signId;
            SignedXml signedXml = new SignedXml((XmlElement)signNode) { SigningKey = cert.PrivateKey };
            // A blank signatureid falls back to proid, the same Target that
            // AddSignaturePropertyTT78 writes in that case.
            signedXml.Signature.Id = string.IsNullOrWhiteSpace(signatureid) ? "proid" : signatureid;

            // Must run before ComputeSignature so that reference1 below can resolve the DataObject
            // Id.
            AddSignaturePropertyTT78(doc, signedXml, cert, signDate, signatureid);

            Reference reference = new Reference();
            // Element id abc gives #abc; with no id the reference covers the whole document.
            reference.Uri = string.IsNullOrWhiteSpace(signId) ? "" : "#" + signId;
            
           
            XmlDsigEnvelopedSignatureTransform xmlDsigEnvelopedSignatureTransform = new XmlDsigEnvelopedSignatureTransform(true);
            reference.AddTransform(xmlDsigEnvelopedSignatureTransform);

            Reference reference1 = new Reference();
            // Must equal the DataObject Id built from the same signatureid; for HDonDSCKSNBanabc
            // this is #HDonDSCKSNBanabcSigningTime.
            reference1.Uri = "#" + signatureid + "SigningTime";
            reference1.AddTransform(xmlDsigEnvelopedSignatureTransform);

            KeyInfo keyInfo = new KeyInfo();
            KeyInfoX509Data keyInfodata = new KeyInfoX509Data(cert);
            keyInfodata.AddSubjectName(cert.Subject);
            RSACryptoServiceProvider rsaKey = (RSACryptoServiceProvider)cert.PublicKey.Key;
            RSAKeyValue keyValue = new RSAKeyValue(rsaKey);
            keyInfo.AddClause(keyValue);
            keyInfo.AddClause(keyInfodata);
            signedXml.KeyInfo = keyInfo;
            signedXml.AddReference(reference);

            signedXml.AddReference(reference1);

            signedXml.ComputeSignature();
            signatureNode.AppendChild(doc.ImportNode(signedXml.GetXml(), true));

            byte[] orgData = Encoding.UTF8.GetBytes(doc.OuterXml);
            string data64 = Convert.ToBase64String(orgData);            
            return data64;

        }

        /// <summary>
        /// Verifies a signed document given as Base64 UTF-8 XML and returns the text True or False.
        /// GetElementsByTagName matches qualified names, so a Signature written with a ds prefix is
        /// found only by the second lookup, and only when no unprefixed one exists. When several
        /// signatures exist, only the last in document order is checked.
        /// </summary>
        public string XacThucXML(string fileData)
        {
            XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String(fileData)));
            // Built on the whole document so that the references inside the loaded Signature
            // resolve against it.
            SignedXml signedXML = new SignedXml(doc);
            
            XmlNodeList xmlNodeList = doc.GetElementsByTagName("Signature");
            if (xmlNodeList.Count == 0)
                xmlNodeList = doc.GetElementsByTagName("ds:Signature");
            if (xmlNodeList.Count > 0)
            {
                var chukySo = (XmlElement)xmlNodeList[xmlNodeList.Count - 1];
                signedXML.LoadXml(chukySo);
                return CheckSignatureWithCertificate(signedXML).ToString();
            }
            else
            {
                return "False";
            }
        }

        /// <summary>
        /// Tries each certificate in each X509Data clause and returns true on the first that
        /// verifies. RSAKeyValue clauses are skipped, so a KeyInfo without a certificate fails.
        /// Passing false to CheckSignature means the certificate is validated as well, not only the
        /// signature value.
        /// </summary>
        private static bool CheckSignatureWithCertificate(SignedXml signedXml)
        {
            if (signedXml.KeyInfo == null)
                return false;
            foreach (KeyInfoClause clause in signedXml.KeyInfo)
            {
                KeyInfoX509Data x509Data = clause as KeyInfoX509Data;
                if (x509Data == null || x509Data.Certificates == null)
                    continue;
                foreach (X509Certificate certificate in x509Data.Certificates)
                {
                    if (signedXml.CheckSignature(new X509Certificate2(certificate), false))
                        return true;
                }
            }
            return false;
        }
    }

}
