/*
 * Signs XML with an RSA key by rebuilding the SignedXml signing steps through reflection into
 * System.Security internals, while rewriting the XML-DSig namespace prefix on SignedInfo,
 * DataObject and Reference elements before they are canonicalized. ComputeSignature drives the
 * flow: BuildDigestedReferences hashes every reference, GetC14NXML canonicalizes SignedInfo, sign
 * hashes those bytes with a BouncyCastle digest and wraps the result in a DER DigestInfo, and the
 * RSA key signs that. The private fields, methods and types of SignedXml and its assembly are
 * found by name at run time. If any name is missing, GetField or GetMethod returns null and the
 * next call throws a NullReferenceException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using CyteMex.Core.Sign;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.X509;
using Reference = System.Security.Cryptography.Xml.Reference;
using Transform = System.Security.Cryptography.Xml.Transform;

namespace CyteMex.Core.Sign
{
    internal class SHA256SignedXml : SignedXml
    {
        /// <summary>
        /// Algorithm class values sit in bits 13 and up, so ALG_CLASS_HASH is 4 &lt;&lt; 13 =
        /// 32768.
        /// </summary>
        internal const Int32 ALG_CLASS_SIGNATURE = (1 << 13);
        internal const Int32 ALG_CLASS_DATA_ENCRYPT = (3 << 13);
        internal const Int32 ALG_CLASS_HASH = (4 << 13);
        internal const Int32 ALG_CLASS_KEY_EXCHANGE = (5 << 13);

        /// <summary>
        /// Algorithm type values sit in bits 9 to 12 and are ORed with a class and a sub-id to form
        /// a full identifier.
        /// </summary>
        internal const Int32 ALG_TYPE_DSS = (1 << 9);
        internal const Int32 ALG_TYPE_RSA = (2 << 9);
        internal const Int32 ALG_TYPE_BLOCK = (3 << 9);
        internal const Int32 ALG_TYPE_STREAM = (4 << 9);
        internal const Int32 ALG_TYPE_ANY = (0);

        /// <summary>
        /// Each hash identifier is class | type | sub-id; for example, CALG_SHA_256 is 32768 | 0 |
        /// 12 = 32780 (0x800C).
        /// </summary>
        internal const Int32 CALG_MD5 = (ALG_CLASS_HASH | ALG_TYPE_ANY | 3);
        internal const Int32 CALG_SHA1 = (ALG_CLASS_HASH | ALG_TYPE_ANY | 4);
        internal const Int32 CALG_SHA_256 = (ALG_CLASS_HASH | ALG_TYPE_ANY | 12);
        internal const Int32 CALG_SHA_384 = (ALG_CLASS_HASH | ALG_TYPE_ANY | 13);
        internal const Int32 CALG_SHA_512 = (ALG_CLASS_HASH | ALG_TYPE_ANY | 14);

        public SHA256SignedXml(XmlDocument signatureDocument) : base(signatureDocument)
        {
        }

        public SHA256SignedXml(XmlElement elem) : base(elem)
        {
        }

        /// <summary>
        /// Walks the subtree depth-first and sets the prefix only on nodes whose namespace is the
        /// XML-DSig namespace; nodes in any other namespace keep their prefix, but their children
        /// are still visited.
        /// </summary>
        private void SetPrefix(string prefix, XmlNode node)
        {
            if (node.NamespaceURI == XmlDsigNamespaceUrl)
            {
                node.Prefix = prefix;
            }
            foreach (XmlNode child in node.ChildNodes)
                SetPrefix(prefix, child);
        }

        /// <summary>
        /// Resets the digest first so state left from an earlier use can't leak into the result;
        /// the output length comes from the digest itself, for example 32 bytes for Sha256Digest.
        /// </summary>
        private byte[] ComputeDigest(IDigest digest, byte[] data)
        {
            if (digest == null)
                throw new ArgumentNullException("digest");
            if (data == null)
                throw new ArgumentNullException("data");

            // Create a new byte array for the output digest
            // and calculate the number of bytes in the digest
            byte[] digestOutput = new byte[digest.GetDigestSize()];

            // Update the digest with the input data and output the digest
            digest.Reset();
            digest.BlockUpdate(data, 0, data.Length);
            digest.DoFinal(digestOutput, 0);
            return digestOutput;
        }

        /// <summary>
        /// Hashes the canonical SignedInfo bytes with the digest named by the signature description
        /// and returns the DER DigestInfo, not the bare hash. Each digest is paired with its own
        /// OID, and any name not listed falls back to SHA-1, the same as the SHA1 cases.
        /// </summary>
        private byte[] sign(string DigestAlgorithm)
        {
            byte[] sl = GetC14NXML("");
            byte[] bytes = null;
            byte[] pkcs1Padding = null;
            switch (DigestAlgorithm)
            {
                case "System.Security.Cryptography.SHA1":
                case "System.Security.Cryptography.SHA1Cng":
                    bytes = this.ComputeDigest(new Sha1Digest(), sl);
                    pkcs1Padding = CreateDigestInfo(bytes, "1.3.14.3.2.26");
                    break;
                case "System.Security.Cryptography.SHA256Cng":
                case "System.Security.Cryptography.SHA256":
                    bytes = this.ComputeDigest(new Sha256Digest(), sl);
                    pkcs1Padding = CreateDigestInfo(bytes, "2.16.840.1.101.3.4.2.1");
                    break;
                case "System.Security.Cryptography.SHA384":
                    bytes = this.ComputeDigest(new Sha384Digest(), sl);
                    pkcs1Padding = CreateDigestInfo(bytes, "2.16.840.1.101.3.4.2.2");
                    break;
                case "System.Security.Cryptography.SHA512":
                    bytes = this.ComputeDigest(new Sha512Digest(), sl);
                    pkcs1Padding = CreateDigestInfo(bytes, "2.16.840.1.101.3.4.2.3");
                    break;
                default:
                    bytes = this.ComputeDigest(new Sha1Digest(), sl);
                    pkcs1Padding = CreateDigestInfo(bytes, "1.3.14.3.2.26");
                    break;
            }

            return pkcs1Padding;
        }

        /// <summary>
        /// Replaces the base ComputeSignature so that references and SignedInfo are hashed after
        /// the prefix rewriting done by the helpers. The SigningKey must be an
        /// RSACryptoServiceProvider, or the cast throws InvalidCastException.
        /// </summary>
        [SecuritySafeCritical]
        public void ComputeSignature()
        {
            // References must be digested first, because their DigestValue elements are part of
            // the SignedInfo XML that is canonicalized and signed next.
            BuildDigestedReferences();

            // With no SignatureMethod set, RSA-SHA1 is used, and its description decides which
            // digest sign applies.
            if (m_signature.SignedInfo.SignatureMethod == null)
                m_signature.SignedInfo.SignatureMethod = XmlDsigRSASHA1Url;

            var asymmetricSignatureDescription = CryptoConfig.CreateFromName(m_signature.SignedInfo.SignatureMethod) as System.Security.Cryptography.SignatureDescription;
            if (asymmetricSignatureDescription == null)
                throw new CryptographicException("Cryptography_Xml_SignatureDescriptionNotCreated");

            //get yet another hash,
            {
                // The hash object is only checked for null; if creating it fails, signing stops
                // here with a CryptographicException.
                HashAlgorithm hashVal = asymmetricSignatureDescription.CreateDigest();
                if (hashVal == null)
                    throw new CryptographicException("Cryptography_Xml_CreateHashAlgorithmFailed");

                // The DigestInfo bytes from sign are passed to SignHash together with the OID
                // mapped from the name SHA256, whatever digest sign used.
                var bytes = sign(asymmetricSignatureDescription.DigestAlgorithm);
                string hasKey = CryptoConfig.MapNameToOID("SHA256");
                m_signature.SignatureValue = ((RSACryptoServiceProvider)SigningKey).SignHash(bytes, hasKey);
            }
        }

        /// <summary>
        /// Produces the canonical bytes of SignedInfo as the base class would. The XML is copied
        /// into a standalone document, the namespace attributes inherited from the signature's
        /// context are added to its root, and the result is run through the configured
        /// canonicalization transform.
        /// </summary>
        private byte[] GetC14NXML(string prefix)
        {
            FieldInfo field3 = typeof(SignedXml).GetField("m_containingDocument", BindingFlags.NonPublic | BindingFlags.Instance);
            var xmlDocument = (XmlDocument)field3.GetValue(this);
            string text = (xmlDocument == null) ? null : xmlDocument.BaseURI;

            FieldInfo field4 = typeof(SignedXml).GetField("m_bResolverSet", BindingFlags.NonPublic | BindingFlags.Instance);

            FieldInfo field5 = typeof(SignedXml).GetField("m_xmlResolver", BindingFlags.NonPublic | BindingFlags.Instance);

            // A resolver set on the SignedXml is used as is; otherwise a secure resolver is built
            // over the document's base URI, which is null when there is no containing document.
            XmlResolver resolver = ((bool)field4.GetValue(this)) ? ((XmlResolver) field5.GetValue(this)) : new XmlSecureResolver(new XmlUrlResolver(), text);

            // Utils and CanonicalXmlNodeList are internal to the System.Security assembly, so they
            // can only be reached by loading that assembly and looking them up by name.
            Assembly assembly = Assembly.Load("System.Security, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a");
            var utilsType = assembly.GetType("System.Security.Cryptography.Xml.Utils");
            MethodInfo method = utilsType.GetMethod("PreProcessElementInput", BindingFlags.NonPublic | BindingFlags.Static);
            var element2 = SignedInfo.GetXml();
            // The prefix is applied to the fresh SignedInfo XML before preprocessing, so it is
            // part of the canonical bytes.
            SetPrefix(prefix, element2); // 设置前缀


            var re = method.Invoke(null, new object[]
            {
                 element2,
                resolver,
                text
            });
            var xmlDocument2 = (XmlDocument) re;

            FieldInfo field6 = typeof(SignedXml).GetField("m_context", BindingFlags.NonPublic | BindingFlags.Instance);
            MethodInfo method2 = utilsType.GetMethod("GetPropagatedAttributes", BindingFlags.NonPublic | BindingFlags.Static);
            object obj  = field6.GetValue(this);


            // When there is no context element, no inherited attributes exist, and AddNamespaces
            // receives null.
            var propagatedAttributes = obj == null ? null : method2.Invoke(null, new object[]{ obj });

            Type canonxml = assembly.GetType("System.Security.Cryptography.Xml.CanonicalXmlNodeList");
            // The exact overload is chosen by its parameter types, because the second parameter is
            // the internal CanonicalXmlNodeList type.
            MethodInfo method3 = utilsType.GetMethod("AddNamespaces", BindingFlags.NonPublic | BindingFlags.Static, null,
                new Type[]
                {
                    typeof(XmlElement),
                    canonxml,
                }, null);

            method3.Invoke(null, new object[]
            {
                xmlDocument2.DocumentElement,
                propagatedAttributes
            });

            Transform canonicalizationMethodObject =  SignedInfo.CanonicalizationMethodObject;
            canonicalizationMethodObject.Resolver = resolver;
            Type transformType = typeof(Transform);
            PropertyInfo baseuriproperty = transformType.GetProperty("BaseURI", BindingFlags.NonPublic | BindingFlags.Instance);
            // BaseURI has no public setter on Transform, so it is set through reflection to match
            // the resolver's base URI.
            baseuriproperty.SetValue(canonicalizationMethodObject, text, null);

            canonicalizationMethodObject.LoadInput(xmlDocument2);
            // The cast assumes the transform returns its output as a MemoryStream; any other
            // stream type throws InvalidCastException.
            var output =(MemoryStream) canonicalizationMethodObject.GetOutput();

            return output.ToArray();
        }

        /// <summary>
        /// DER-encodes SEQUENCE { AlgorithmIdentifier(OID, NULL), OCTET STRING hash }. With a
        /// 32-byte hash and a 9-byte OID, the AlgorithmIdentifier takes 15 bytes and the octet
        /// string 34, so the whole structure is 2 + 49 = 51 bytes.
        /// </summary>
        public static byte[] CreateDigestInfo(byte[] hash, string hashOid)
        {
            // Create an AlgorithmIdentifier object.
            var algID = new AlgorithmIdentifier(
                                     new DerObjectIdentifier(hashOid),
                                     DerNull.Instance);
            // Create a DigestInfo object.
            var digestInfo2 = new DigestInfo(algID, hash);
            // Convert the DigestInfo object to DER-encoding.
            byte[] digestInfo = digestInfo2.GetDerEncoded();
            return digestInfo;
        }

        /// <summary>
        /// Returns the digest of the canonical, prefixed SignedInfo, reusing the base class cache.
        /// It recomputes only when the SignedXml cache flag or SignedInfo's CacheValid is false. It
        /// then stores the result in _digestedSignedInfo and marks the SignedXml cache valid.
        /// </summary>
        private byte[] GetC14NDigest(HashAlgorithm hash, string prefix)
        {
            FieldInfo field = typeof(SignedXml).GetField("bCacheValid", BindingFlags.NonPublic | BindingFlags.Instance);
            var bCacheValid = (bool)field.GetValue(this);

            PropertyInfo property = typeof(SignedInfo).GetProperty("CacheValid", BindingFlags.NonPublic | BindingFlags.Instance);
            bool flag = (bool)property.GetValue(SignedInfo, null);

            FieldInfo field2 = typeof(SignedXml).GetField("_digestedSignedInfo", BindingFlags.NonPublic | BindingFlags.Instance);


            // The canonicalization steps below repeat those in GetC14NXML, except that the
            // transform output is hashed directly with the given HashAlgorithm instead of being
            // returned as bytes.
            if (!bCacheValid || !flag)
            {
                FieldInfo field3 = typeof(SignedXml).GetField("m_containingDocument", BindingFlags.NonPublic | BindingFlags.Instance);
                var xmlDocument = (XmlDocument)field3.GetValue(this);
                string text = (xmlDocument == null) ? null : xmlDocument.BaseURI;

                FieldInfo field4 = typeof(SignedXml).GetField("m_bResolverSet", BindingFlags.NonPublic | BindingFlags.Instance);

                FieldInfo field5 = typeof(SignedXml).GetField("m_xmlResolver", BindingFlags.NonPublic | BindingFlags.Instance);

                XmlResolver resolver = ((bool)field4.GetValue(this)) ? ((XmlResolver)field5.GetValue(this)) : new XmlSecureResolver(new XmlUrlResolver(), text);

                Assembly assembly = Assembly.Load("System.Security, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a");
                var utilsType = assembly.GetType("System.Security.Cryptography.Xml.Utils");
                MethodInfo method = utilsType.GetMethod("PreProcessElementInput", BindingFlags.NonPublic | BindingFlags.Static);
                var element2 = SignedInfo.GetXml();
                SetPrefix(prefix, element2);


                var re = method.Invoke(null, new object[]
                {
                    element2,
                    resolver,
                    text
                });
                var xmlDocument2 = (XmlDocument)re;

                FieldInfo field6 = typeof(SignedXml).GetField("m_context", BindingFlags.NonPublic | BindingFlags.Instance);
                MethodInfo method2 = utilsType.GetMethod("GetPropagatedAttributes", BindingFlags.NonPublic | BindingFlags.Static);

                object obj = field6.GetValue(this);
                var propagatedAttributes = obj == null ? null : method2.Invoke(null, new object[] { obj });

                Type canonxml = assembly.GetType("System.Security.Cryptography.Xml.CanonicalXmlNodeList");
                MethodInfo method3 = utilsType.GetMethod("AddNamespaces", BindingFlags.NonPublic | BindingFlags.Static, null,
                    new Type[]
                    {
                    typeof(XmlElement),
                    canonxml,
                    }, null);

                method3.Invoke(null, new object[]
                {
                    xmlDocument2.DocumentElement,
                    propagatedAttributes
                });

                Transform canonicalizationMethodObject = SignedInfo.CanonicalizationMethodObject;
                canonicalizationMethodObject.Resolver = resolver;
                Type transformType = typeof(Transform);
                PropertyInfo baseuriproperty = transformType.GetProperty("BaseURI", BindingFlags.NonPublic | BindingFlags.Instance);
                baseuriproperty.SetValue(canonicalizationMethodObject, text, null);

                canonicalizationMethodObject.LoadInput(xmlDocument2);
                field2.SetValue(this, canonicalizationMethodObject.GetDigestedOutput(hash));
                // Only the SignedXml flag is set here; SignedInfo's own CacheValid is left as it
                // was.
                field.SetValue(this, true);
            }

            return (byte[]) field2.GetValue(this);
        }



        /// <summary>
        /// Recomputes the DigestValue of every Reference in the order the framework would use.
        /// Fresh per-reference bookkeeping arrays are sized to the current reference count, so
        /// references added after an earlier call are covered.
        /// </summary>
        private void BuildDigestedReferences()
        {
            ArrayList references = SignedInfo.References;

            FieldInfo field = typeof(SignedXml).GetField("m_refProcessed", BindingFlags.NonPublic | BindingFlags.Instance);
            field.SetValue(this, new bool[references.Count]);

            FieldInfo field2 = typeof(SignedXml).GetField("m_refLevelCache", BindingFlags.NonPublic | BindingFlags.Instance);
            field2.SetValue(this, new int[references.Count]);

            Assembly assembly = Assembly.Load("System.Security, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a");
            Type type = assembly.GetType("System.Security.Cryptography.Xml.SignedXml+ReferenceLevelSortOrder");
            ConstructorInfo constructor = type.GetConstructor(new Type[0]);
            object obj = constructor.Invoke(null);
            PropertyInfo property2 = type.GetProperty("References", BindingFlags.Instance | BindingFlags.Public);
            // The internal comparer ranks references by looking them up in the original
            // collection, so it has to be given that collection before sorting.
            property2.SetValue(obj, references, null);

            var list = new ArrayList();
            foreach (Reference item in references)
                list.Add(item);

            // A copy is sorted, leaving SignedInfo.References in its original order, which is the
            // order written into the output XML.
            list.Sort(obj as IComparer);

            Type type2 = assembly.GetType("System.Security.Cryptography.Xml.CanonicalXmlNodeList");
            ConstructorInfo constructor2 = type2.GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[0], null);
            // The node list collects elements that references may point to by Id: every DataObject
            // first, then each processed reference that has an Id.
            object obj2 = constructor2.Invoke(null);

            MethodInfo method = type2.GetMethod("Add", BindingFlags.Public | BindingFlags.Instance);
            foreach (DataObject @object in m_signature.ObjectList)
            {
                XmlElement xml = @object.GetXml();
                // Objects get the ds prefix before being added, so a reference to them hashes the
                // prefixed form.
                SetPrefix("ds", xml); // 设置
                method.Invoke(obj2, new object[] { xml });
            }

            FieldInfo documentField = typeof(SignedXml).GetField("m_containingDocument", BindingFlags.NonPublic | BindingFlags.Instance);


            Type referenceType = typeof(Reference);
            var method2 = referenceType.GetMethod("UpdateHashValue", BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (Reference reference in list)
            {
                // A reference with no digest method is hashed with SHA-1.
                if (reference.DigestMethod == null)
                    reference.DigestMethod = XmlDsigSHA1Url;



                object obj3 = documentField.GetValue(this);


                // UpdateHashValue digests the reference's target, resolving it against the
                // containing document and the elements collected so far.
                method2.Invoke(reference, new object[]
                {
                    obj3,
                    obj2
                });

                // A reference is added only after its own hash is computed, so only references
                // later in the sorted order can point to it.
                if (reference.Id != null)
                {
                    XmlElement xml = reference.GetXml();
                    SetPrefix("ds", xml);
                    method.Invoke(obj2, new object[] { xml });
                }
            }
        }
    }
}
