/*
 * Signs XML with an RSA private key held on a PKCS#11 token instead of a key object in memory.
 * ComputeSignature digests the references and finds the token's RSA private keys. For each key it
 * canonicalizes SignedInfo, hashes it with BouncyCastle, wraps the hash in a DER DigestInfo and
 * has the token sign it with CKM_RSA_PKCS. It stops at the first signature that verifies against
 * the signature's KeyInfo. The session given at construction supplies both the token session and
 * the starting key label, and private framework members are reached through reflection, with field
 * names tried in two spellings.
 */
using CyteMex.Core.Common;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace CyteMex.Core.Sign
{
    class Pkcs11SignedXml : SignedXml
    {
        /// <summary>
        /// Token session used both for the key search and for signing; it has to stay open until
        /// ComputeSignature returns.
        /// </summary>
        SignedSession session;
        /// <summary>
        /// Label of the private key to search for. It starts as the session's label and can be
        /// changed any time before ComputeSignature.
        /// </summary>
        public string Label { get; set; }
        public Pkcs11SignedXml(XmlDocument signatureDocument,
            SignedSession session)
            : base(signatureDocument)
        {
            this.session = session;
            this.Label = session.Label;
        }

        public Pkcs11SignedXml(XmlElement elem, 
            SignedSession session) : base(elem)
        {
            this.session = session;
            this.Label = session.Label;
        }
        /// <summary>
        /// Gives the prefix only to nodes in the XML-DSig namespace, recursing through all
        /// children. GetC14NXML passes an empty prefix, so the SignedInfo that is signed uses
        /// unprefixed DSig names, the same form the base GetXml emits.
        /// </summary>
        void SetPrefix(string prefix, XmlNode node)
        {
            if (node.NamespaceURI == SignedXml.XmlDsigNamespaceUrl)
                node.Prefix = prefix;

            foreach (XmlNode n in node.ChildNodes)
                SetPrefix(prefix, n);
        }
        /// <summary>
        /// Runs the data through a BouncyCastle digest in one pass. The output array is sized by
        /// the digest (20 bytes for SHA-1, 32 for SHA-256), and Reset clears any earlier state
        /// first.
        /// </summary>
        private byte[] ComputeDigest(IDigest digest, byte[] data)
        {
            if (digest == null) throw new ArgumentNullException("digest");
            if (data == null) throw new ArgumentNullException("data");
            byte[] output = new byte[digest.GetDigestSize()];
            digest.Reset();
            digest.BlockUpdate(data, 0, data.Length);
            digest.DoFinal(output, 0);
            return output;
        }
        /// <summary>
        /// Produces SignatureValue for one token key. The canonical SignedInfo bytes are hashed
        /// with the digest named by DigestAlgorithm. The hash is then wrapped in a DigestInfo,
        /// because CKM_RSA_PKCS only pads and signs the bytes it is given and does not hash them.
        /// </summary>
        void sign(string DigestAlgorithm, IObjectHandle key)
        {
            byte[] BufferToHash = GetC14NXML("");
            byte[] hashBytes = null;
            byte[] output = null;
            // The plain and the Cng name of each algorithm map to the same digest and OID, and any
            // other name falls back to SHA-1. For example, a 32-byte SHA-256 hash becomes a
            // 51-byte DigestInfo: 19 bytes of header plus the hash.
            switch (DigestAlgorithm)
            {

                case "System.Security.Cryptography.SHA1":
                case "System.Security.Cryptography.SHA1Cng":
                    hashBytes = ComputeDigest(new Sha1Digest(), BufferToHash);
                    output = CreateDigestInfo(hashBytes, "1.3.14.3.2.26");
                    break;
                case "System.Security.Cryptography.SHA256":
                case "System.Security.Cryptography.SHA256Cng":
                    hashBytes = ComputeDigest(new Sha256Digest(), BufferToHash);
                    output = CreateDigestInfo(hashBytes, "2.16.840.1.101.3.4.2.1");
                    break;
                case "System.Security.Cryptography.SHA384":
                case "System.Security.Cryptography.SHA384Cng":
                    hashBytes = ComputeDigest(new Sha384Digest(), BufferToHash);
                    output = CreateDigestInfo(hashBytes, "2.16.840.1.101.3.4.2.2");
                    break;
                case "System.Security.Cryptography.SHA512":
                case "System.Security.Cryptography.SHA512Cng":
                    hashBytes = ComputeDigest(new Sha512Digest(), BufferToHash);
                    output = CreateDigestInfo(hashBytes, "2.16.840.1.101.3.4.2.3");
                    break;
                default:
                    hashBytes = ComputeDigest(new Sha1Digest(), BufferToHash);
                    output = CreateDigestInfo(hashBytes, "1.3.14.3.2.26");
                    break;
            }
            // The token applies PKCS#1 v1.5 padding to the DigestInfo and signs it with the given
            // key handle; the result overwrites any SignatureValue left by a previous key.
            using (var mechanism = session.Session.Factories.MechanismFactory.Create(CKM.CKM_RSA_PKCS))
            {
                // Perform signing operation
                m_signature.SignatureValue = session.Session.Sign(mechanism, key, output);
            }
        }

      
        /// <summary>
        /// Hides the non-virtual SignedXml.ComputeSignature, so only calls made through a
        /// Pkcs11SignedXml reference reach the token. SigningKey is never consulted here; the key
        /// comes from the session.
        /// </summary>
        [SecuritySafeCritical]
        public  void ComputeSignature()
        {
            BuildDigestedReferences();
            // RSA-SHA1 is the default method; the key search below returns only RSA keys.
            if (SignedInfo.SignatureMethod == null) {
				SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;
            }
			// The SignatureDescription is needed for its DigestAlgorithm name, which picks the
			// digest in sign. An unknown method or digest throws here, before the token is
			// touched.
			SignatureDescription signatureDescription = (CryptoConfig.CreateFromName(this.SignedInfo.SignatureMethod) as SignatureDescription);
			if (signatureDescription == null) {
				throw new CryptographicException("Cryptography_Xml_SignatureDescriptionNotCreated");
			}
			HashAlgorithm hashAlgorithm = signatureDescription.CreateDigest();
			if (hashAlgorithm == null) {
				throw new CryptographicException("Cryptography_Xml_CreateHashAlgorithmFailed");
			}

            //Determine the key slot to be used
            var foundObject = FindPrivateKeys(session, Label);
            bool mismatched = false;
            //Apply each key/slot
            foreach (IObjectHandle keyHandle in foundObject)
            {
                //Sign the data using the current slot/key
                this.sign(signatureDescription.DigestAlgorithm, keyHandle);
                //Verify the signature
                try
                {
                    // CheckSignature without arguments takes the key from the signature's KeyInfo,
                    // so it can only succeed when KeyInfo matches the token key. A throw means the
                    // signature cannot be checked here (a reference to one of its Objects resolves
                    // only once the signature is loaded): the next key is tried, and the last
                    // key's signature is kept unchecked.
                    mismatched = !this.CheckSignature();
                    if (!mismatched)
                        break;
                }
                catch
                {
                    mismatched = false;
                }
            }
            // Reached when neither search found a key, or when the kept key's signature does not
            // verify against KeyInfo.
            if (this.m_signature.SignatureValue == null || this.m_signature.SignatureValue.Length == 0 || mismatched)
                throw new Exception("PKCS11 Key not found");
        }
        /// <summary>
        /// The token's RSA private keys for the label, else all of its RSA private keys; the PDF
        /// signature (Pkcs11RsaSignature2) takes its key the same way.
        /// </summary>
        internal static List<IObjectHandle> FindPrivateKeys(SignedSession session, string Label)
        {
            // The first search requires class, key type and label all to match. The fallback drops
            // the label, so with several RSA keys on the token, ComputeSignature tries each one in
            // the order the token returns them.
            List<IObjectAttribute> attributes = new List<IObjectAttribute>();
            attributes.Add(session.Session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY));
            attributes.Add(session.Session.Factories.ObjectAttributeFactory.Create(CKA.CKA_KEY_TYPE, CKK.CKK_RSA));
            attributes.Add(session.Session.Factories.ObjectAttributeFactory.Create(CKA.CKA_LABEL, Label));

            var foundObject = session.Session.FindAllObjects(attributes);
            if (foundObject.Count == 0)
            {
                attributes = new List<IObjectAttribute>();
                attributes.Add(session.Session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY));
                attributes.Add(session.Session.Factories.ObjectAttributeFactory.Create(CKA.CKA_KEY_TYPE, CKK.CKK_RSA));
                foundObject = session.Session.FindAllObjects(attributes);
            }
            return foundObject;
        }
        /// <summary>
        /// A private field of SignedXml by the framework's name, else by Mono's (CoreFX's) name for
        /// the same member: "_" in place of a leading "m_", or before the name.
        /// </summary>
        private static FieldInfo SignedXmlField(string name)
        {
            // For example, m_context is also tried as _context, and bCacheValid as _bCacheValid;
            // null is returned when neither field exists.
            const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
            return typeof(SignedXml).GetField(name, flags)
                ?? typeof(SignedXml).GetField("_" + (name.StartsWith("m_") ? name.Substring(2) : name), flags);
        }

        /// <summary>
        /// Returns the canonical bytes of SignedInfo by following the framework's own
        /// canonicalization step by step through reflection. It chooses a resolver, copies
        /// SignedInfo into a standalone document, adds the namespaces in scope at the context
        /// element, and runs the canonicalization transform with the document's base URI. sign
        /// hashes these bytes, so they must match what a verifier canonicalizes from the emitted
        /// Signature.
        /// </summary>
        private byte[] GetC14NXML(string prefix)
        {
            FieldInfo m_containingDocumentField = SignedXmlField("m_containingDocument");
            XmlDocument doc = (XmlDocument)m_containingDocumentField.GetValue(this);
            string baseUri = (doc == null ? null : doc.BaseURI);

            FieldInfo m_bResolverSetField = SignedXmlField("m_bResolverSet");
            bool m_bResolverSet = (bool)m_bResolverSetField.GetValue(this);

            FieldInfo m_xmlResolverField = SignedXmlField("m_xmlResolver");
            XmlResolver xmlResolver = (XmlResolver)m_xmlResolverField.GetValue(this);

            // A resolver set on this object is used as is; otherwise a new XmlUrlResolver is
            // wrapped in an XmlSecureResolver limited to the document's base URI.
            XmlResolver resolver = (m_bResolverSet) ? xmlResolver : new XmlSecureResolver(new XmlUrlResolver(), baseUri);

            // Let the transforms resolve their own URI's
            Assembly ayXmlDSig = Assembly.Load("System.Security, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a");
            Type thisUtilsType = ayXmlDSig.GetType("System.Security.Cryptography.Xml.Utils");
            MethodInfo preProcessElementInputMethod = thisUtilsType.GetMethod("PreProcessElementInput", BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.NonPublic);
            XmlElement el = SignedInfo.GetXml();
            // The prefix is handled before the copy is made, so the canonical form carries the
            // same names as the emitted SignedInfo.
            SetPrefix(prefix, el);
            XmlDocument inputData = (XmlDocument)preProcessElementInputMethod.Invoke(null, new object[] { el, resolver, baseUri });
            FieldInfo m_contextField = SignedXmlField("m_context");
            MethodInfo getPropagatedAttributesMethod = thisUtilsType.GetMethod("GetPropagatedAttributes", BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.NonPublic);
            object ctx = m_contextField.GetValue(this);
            // With a context element, its inherited namespace declarations are added to the copy,
            // as a verifier would see them in the containing document; with no context element,
            // null is passed.
            object attrs = (ctx == null ? null : getPropagatedAttributesMethod.Invoke(null, new object[] { ctx }));
            Type thisXmlNodeListType = ayXmlDSig.GetType("System.Security.Cryptography.Xml.CanonicalXmlNodeList");
            MethodInfo addNamespacesMethod = thisUtilsType.GetMethod("AddNamespaces", BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.NonPublic, null, new Type[] { typeof(XmlElement), thisXmlNodeListType }, null);
            addNamespacesMethod.Invoke(null, new object[] { inputData.DocumentElement, attrs });
            Transform t = SignedInfo.CanonicalizationMethodObject;
            t.Resolver = resolver;

            Type thisTransformType = typeof(Transform);
            PropertyInfo baseUriProperty = thisTransformType.GetProperty("BaseURI", BindingFlags.NonPublic | BindingFlags.Instance);
            baseUriProperty.SetValue(t, baseUri, null);
            t.LoadInput(inputData);
            // GetOutput with no type argument returns the canonical octets as a stream. ToArray
            // copies all of them regardless of the stream's position.
            MemoryStream elemMS = (MemoryStream)t.GetOutput();
            return elemMS.ToArray();
        }

        /// <summary>
        /// Encodes the ASN.1 DigestInfo SEQUENCE, which holds an AlgorithmIdentifier (the hash OID
        /// with NULL parameters) and the hash as an OCTET STRING. This is the block PKCS#1 v1.5
        /// signing expects; a 20-byte SHA-1 hash gives 35 bytes.
        /// </summary>
        public static byte[] CreateDigestInfo(byte[] hash, string hashOid)
        {
            var oid = new Org.BouncyCastle.Asn1.DerObjectIdentifier(hashOid);

            var algID = new Org.BouncyCastle.Asn1.X509.AlgorithmIdentifier(oid, Org.BouncyCastle.Asn1.DerNull.Instance);

            var digestInfo = new Org.BouncyCastle.Asn1.X509.DigestInfo(algID, hash);

            return digestInfo.GetDerEncoded();
        }
        byte[] GetC14NDigest(HashAlgorithm hash, string prefix)
        {
            Type thisType = typeof(SignedXml);
            FieldInfo bCacheValidField = SignedXmlField("bCacheValid");
            bool cacheValid = (bool)bCacheValidField.GetValue(this);
            Type signedInfoType = typeof(SignedInfo);
            PropertyInfo cacheValidProperty = signedInfoType.GetProperty("CacheValid", BindingFlags.NonPublic | BindingFlags.Instance);
            bool infoCacheValid = (bool)cacheValidProperty.GetValue(SignedInfo, null);
            FieldInfo _digestedSignedInfoField = thisType.GetField("_digestedSignedInfo", BindingFlags.NonPublic | BindingFlags.Instance);

            // Reset the cached SignedInfo value
            if (!cacheValid || !infoCacheValid)
            {
                FieldInfo m_containingDocumentField = SignedXmlField("m_containingDocument");
                XmlDocument doc = (XmlDocument)m_containingDocumentField.GetValue(this);
                string baseUri = (doc == null ? null : doc.BaseURI);

                FieldInfo m_bResolverSetField = SignedXmlField("m_bResolverSet");
                bool m_bResolverSet = (bool)m_bResolverSetField.GetValue(this);

                FieldInfo m_xmlResolverField = SignedXmlField("m_xmlResolver");
                XmlResolver xmlResolver = (XmlResolver)m_xmlResolverField.GetValue(this);

                XmlResolver resolver = (m_bResolverSet) ? xmlResolver : new XmlSecureResolver(new XmlUrlResolver(), baseUri);

                // Let the transforms resolve their own URI's
                Assembly ayXmlDSig = Assembly.Load("System.Security, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a");
                Type thisUtilsType = ayXmlDSig.GetType("System.Security.Cryptography.Xml.Utils");
                MethodInfo preProcessElementInputMethod = thisUtilsType.GetMethod("PreProcessElementInput", BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.NonPublic);
                XmlElement el = SignedInfo.GetXml();
                SetPrefix(prefix, el);
                XmlDocument inputData = (XmlDocument)preProcessElementInputMethod.Invoke(null, new object[] { el, resolver, baseUri });
                FieldInfo m_contextField = SignedXmlField("m_context");
                MethodInfo getPropagatedAttributesMethod = thisUtilsType.GetMethod("GetPropagatedAttributes", BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.NonPublic);
                object ctx = m_contextField.GetValue(this);
                object attrs = (ctx == null ? null : getPropagatedAttributesMethod.Invoke(null, new object[] { ctx }));
                Type thisXmlNodeListType = ayXmlDSig.GetType("System.Security.Cryptography.Xml.CanonicalXmlNodeList");
                MethodInfo addNamespacesMethod = thisUtilsType.GetMethod("AddNamespaces", BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.NonPublic, null, new Type[] { typeof(XmlElement), thisXmlNodeListType }, null);
                addNamespacesMethod.Invoke(null, new object[] { inputData.DocumentElement, attrs });
                Transform t = SignedInfo.CanonicalizationMethodObject;
                t.Resolver = resolver;

                Type thisTransformType = typeof(Transform);
                PropertyInfo baseUriProperty = thisTransformType.GetProperty("BaseURI", BindingFlags.NonPublic | BindingFlags.Instance);
                baseUriProperty.SetValue(t, baseUri, null);
                t.LoadInput(inputData);
                _digestedSignedInfoField.SetValue(this, t.GetDigestedOutput(hash));
                bCacheValidField.SetValue(this, true);
            }
            byte[] result = (byte[])_digestedSignedInfoField.GetValue(this);
            return result;
        }
        /// <summary>
        /// Follows the framework's reference digesting: Object and Reference elements are digested
        /// as GetXml emits them, without a prefix, so that the signature verifies.
        /// </summary>
        void BuildDigestedReferences()
        {
            ArrayList references = SignedInfo.References;

            FieldInfo m_refProcessedField = SignedXmlField("m_refProcessed");
            // The per-reference processed flags and level caches are replaced with fresh arrays
            // sized to the current reference count, so no state from an earlier run is kept.
            m_refProcessedField.SetValue(this, new bool[references.Count]);
            FieldInfo m_refLevelCacheField = SignedXmlField("m_refLevelCache");
            m_refLevelCacheField.SetValue(this, new int[references.Count]);

            Assembly ayXmlDSig = Assembly.Load("System.Security, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a");
            Type thisSortOrderType = ayXmlDSig.GetType("System.Security.Cryptography.Xml.SignedXml+ReferenceLevelSortOrder");
            ConstructorInfo thisSortOrderConstructor = thisSortOrderType.GetConstructor(new Type[] { });
            Object sortOrder = thisSortOrderConstructor.Invoke(null);
            PropertyInfo thisReferencesProperty = thisSortOrderType.GetProperty("References", BindingFlags.Public | BindingFlags.Instance);
            // The framework's ReferenceLevelSortOrder comparer is given the reference list so it
            // can rank each reference. Sorting a copy leaves SignedInfo.References, and so the
            // emitted order, unchanged.
            thisReferencesProperty.SetValue(sortOrder, references, null);
            // Sort by reference level
            ArrayList sortedRefList = new ArrayList();

            foreach (Reference r in references)
            {
                sortedRefList.Add(r);
            }
            sortedRefList.Sort((IComparer)sortOrder);

            // Now add the object references
            Type thisNodeListType = ayXmlDSig.GetType("System.Security.Cryptography.Xml.CanonicalXmlNodeList");
            ConstructorInfo thisNodeListConstructor = thisNodeListType.GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { }, null);
            // This node list is passed to UpdateHashValue, which resolves references to Object or
            // Reference Ids from it.
            Object nodeList = thisNodeListConstructor.Invoke(null);
            MethodInfo thisNodeListAddMethod = thisNodeListType.GetMethod("Add", BindingFlags.Public | BindingFlags.Instance);
            // Object elements go in as they are emitted, so references into them digest that form.
            foreach (DataObject obj in m_signature.ObjectList)
            {
                XmlElement objectXmlElement = obj.GetXml();
                thisNodeListAddMethod.Invoke(nodeList, new object[] { objectXmlElement });
            }

            FieldInfo m_containingDocumentField = SignedXmlField("m_containingDocument");
            Type thisReferenceType = typeof(Reference);
            MethodInfo thisUpdateHashValueMethod = thisReferenceType.GetMethod("UpdateHashValue", BindingFlags.NonPublic | BindingFlags.Instance);
            foreach (Reference reference in sortedRefList)
            {
                // A reference without a digest method is given SHA-1 before hashing, and that
                // choice also appears in the emitted Reference.
                if (reference.DigestMethod == null)
                {
                    reference.DigestMethod = SignedXml.XmlDsigSHA1Url;
                }
                Object doc = m_containingDocumentField.GetValue(this);
                // UpdateHashValue is internal on Reference, so it is invoked through reflection
                // with the containing document and the node list built so far.
                thisUpdateHashValueMethod.Invoke(reference, new object[] { doc, nodeList });

                // A reference with an Id is added only after it has been digested, so a reference
                // sorted later can point at it; this is why the list is processed in level order.
                if (reference.Id != null)
                {
                    XmlElement referenceXmlElement = reference.GetXml();
                    thisNodeListAddMethod.Invoke(nodeList, new object[] { referenceXmlElement });
                }
            }
        }
    }

}
