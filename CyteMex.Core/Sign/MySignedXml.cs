/*
 * Produces an XML digital signature whose Signature elements all carry one namespace prefix, fixed
 * at construction. ComputeSignature digests the references through the base class, then
 * canonicalizes a prefixed copy of SignedInfo, hashes it and signs it with SigningKey. GetXml
 * emits the base signature XML with the same prefix applied. The canonical bytes include element
 * prefixes, so the signed SignedInfo and the emitted one match only when both use the stored
 * prefix, and ComputeSignature must run before GetXml. Private SignedXml state is read and written
 * through reflection.
 */
using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.IO;

namespace CyteMex.Core.Sign
{
    /// <summary>
    /// Signed XML whose signature elements carry a configurable namespace prefix.
    /// </summary>
    class MySignedXml : SignedXml
    {
        /// <summary>
        /// Prefix given to every element of the signed SignedInfo copy and of the emitted
        /// signature; ComputeSignature and GetXml both read it, which keeps the two in agreement.
        /// </summary>
        private readonly string _prefixNs;

        public MySignedXml(string prefix,XmlDocument document) : base(document)
        {
            this._prefixNs = prefix;
        }

        public MySignedXml(string prefix, XmlElement element) : base(element)
        {
            this._prefixNs = prefix;
        }

        public MySignedXml(string prefix) : base()
        {
            this._prefixNs = prefix;
        }

        /// <summary>
        /// Hides rather than overrides SignedXml.ComputeSignature, because the base method is not
        /// virtual. This version runs only when called through a MySignedXml reference; a call
        /// through a SignedXml variable signs unprefixed SignedInfo.
        /// </summary>
        public void ComputeSignature()
        {
            this.ComputeSignature(this._prefixNs);
        }

        private void ComputeSignature(string prefix)
        {
            // References are digested first because their DigestValue elements are part of the
            // SignedInfo that is canonicalized below.
            this.BuildDigestedReferences();
            AsymmetricAlgorithm signingKey = this.SigningKey;
            if (signingKey == null)
            {
                throw new CryptographicException("Cryptography_Xml_LoadKeyFailed");
            }
            // When no method is set, it is chosen from the key type: a DSA key gets DSA-SHA1, an
            // RSA key gets RSA-SHA1, and any other key type throws.
            if (this.SignedInfo.SignatureMethod == null)
            {
                if (signingKey is DSA)
                {
                    this.SignedInfo.SignatureMethod = XmlDsigDSAUrl;
                }
                else
                {
                    if (!(signingKey is RSA))
                    {
                        throw new CryptographicException("Cryptography_Xml_CreatedKeyFailed");
                    }
                    if (this.SignedInfo.SignatureMethod == null)
                    {
                        this.SignedInfo.SignatureMethod = XmlDsigRSASHA1Url;
                    }
                }
            }

            // CryptoConfig maps the signature method URI to a SignatureDescription, which supplies
            // both the digest algorithm and the formatter for the key; an unregistered URI yields
            // null and throws.
            SignatureDescription signatureDescription = CryptoConfig.CreateFromName(this.SignedInfo.SignatureMethod) as SignatureDescription;
            if (signatureDescription == null)
            {
                throw new CryptographicException("Cryptography_Xml_SignatureDescriptionNotCreated");
            }
            HashAlgorithm hashAlgorithm = signatureDescription.CreateDigest();
            if (hashAlgorithm == null)
            {
                throw new CryptographicException("Cryptography_Xml_CreateHashAlgorithmFailed");
            }

            // On its recompute path GetC14NDigest runs the canonical prefixed SignedInfo through
            // hashAlgorithm. CreateSignature then signs the hash value that hashAlgorithm holds,
            // which is why this call comes first.
            GetC14NDigest(hashAlgorithm, prefix);
            this.m_signature.SignatureValue = signatureDescription.CreateFormatter(signingKey).CreateSignature(hashAlgorithm);
        }

        /// <summary>
        /// Hides SignedXml.GetXml in the same way as ComputeSignature. It takes the base XML and
        /// renames every element in it to the stored prefix, matching the prefix used when signing.
        /// </summary>
        public XmlElement GetXml()
        {
            return this.GetXml(this._prefixNs);
        }

        private XmlElement GetXml(string prefix)
        {
            XmlElement xel = base.GetXml();
            this.SetPrefix(prefix, xel);
            return xel;
        }

      
        /// <summary>
        /// Runs the base class's private reference digesting through reflection, so references are
        /// digested exactly as SignedXml would digest them, without the prefix.
        /// </summary>
        private void BuildDigestedReferences()
        {
            Type thisType = typeof(SignedXml);
            MethodInfo mInfo = thisType.GetMethod("BuildDigestedReferences", BindingFlags.Instance | BindingFlags.NonPublic);
            mInfo.Invoke(this, new object[] { });
        }

        /// <summary>
        /// Rebuilds the framework's SignedInfo canonicalization with one change: the prefix is
        /// applied to SignedInfo before it is canonicalized and hashed. The digest is cached in the
        /// base class's private _digestedSignedInfo and bCacheValid fields. It is recomputed only
        /// when that flag or SignedInfo's own CacheValid is false.
        /// </summary>
        byte[] GetC14NDigest(HashAlgorithm hash, string prefix)
        {
            Type thisType = typeof(SignedXml);
            FieldInfo bCacheValidField = thisType.GetField("bCacheValid", BindingFlags.NonPublic | BindingFlags.Instance);
            bool cacheValid = (bool)bCacheValidField.GetValue(this);
            Type signedInfoType = typeof(SignedInfo);
            PropertyInfo cacheValidProperty = signedInfoType.GetProperty("CacheValid", BindingFlags.NonPublic | BindingFlags.Instance);
            bool infoCacheValid = (bool) cacheValidProperty.GetValue(SignedInfo, null);
            FieldInfo _digestedSignedInfoField = thisType.GetField("_digestedSignedInfo", BindingFlags.NonPublic | BindingFlags.Instance);

            // Reset the cached SignedInfo value
            if (!cacheValid || !infoCacheValid) {
				FieldInfo m_containingDocumentField = thisType.GetField("m_containingDocument", BindingFlags.NonPublic | BindingFlags.Instance);
				XmlDocument doc = (XmlDocument) m_containingDocumentField.GetValue(this);
				string baseUri = (doc == null ? null : doc.BaseURI);

				FieldInfo m_bResolverSetField = thisType.GetField("m_bResolverSet", BindingFlags.NonPublic | BindingFlags.Instance);
				bool m_bResolverSet = (bool) m_bResolverSetField.GetValue(this);

				FieldInfo m_xmlResolverField = thisType.GetField("m_xmlResolver", BindingFlags.NonPublic | BindingFlags.Instance);
				XmlResolver xmlResolver = (XmlResolver) m_xmlResolverField.GetValue(this);

				// A resolver set on this object is used as is; otherwise a new XmlUrlResolver is
				// wrapped in an XmlSecureResolver limited to the document's base URI.
				XmlResolver resolver = (m_bResolverSet) ? xmlResolver : new XmlSecureResolver(new XmlUrlResolver(), baseUri);

				// Let the transforms resolve their own URI's
				Assembly ayXmlDSig = Assembly.Load("System.Security, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a");
				Type thisUtilsType = ayXmlDSig.GetType("System.Security.Cryptography.Xml.Utils");
				MethodInfo preProcessElementInputMethod = thisUtilsType.GetMethod("PreProcessElementInput", BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.NonPublic);
				// The prefix goes on the SignedInfo tree before PreProcessElementInput copies it
				// into a standalone document, so the canonical form contains the prefixed names.
				XmlElement el = SignedInfo.GetXml();
                SetPrefix(prefix, el);
				XmlDocument inputData = (XmlDocument) preProcessElementInputMethod.Invoke(null, new object[] {el, resolver, baseUri});
				FieldInfo m_contextField = thisType.GetField("m_context", BindingFlags.NonPublic | BindingFlags.Instance);
				MethodInfo getPropagatedAttributesMethod = thisUtilsType.GetMethod("GetPropagatedAttributes", BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.NonPublic);
				object ctx = m_contextField.GetValue(this);
				// When a context element exists, the namespace declarations in scope at it are
				// added to the copy, so the canonical SignedInfo carries the namespaces it would
				// inherit in the signed document.
				object attrs = (ctx == null ? null : getPropagatedAttributesMethod.Invoke(null, new object[] {ctx}));
				Type thisXmlNodeListType = ayXmlDSig.GetType("System.Security.Cryptography.Xml.CanonicalXmlNodeList");
				MethodInfo addNamespacesMethod = thisUtilsType.GetMethod("AddNamespaces", BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.NonPublic, null, new Type[] {typeof(XmlElement), thisXmlNodeListType}, null);
				addNamespacesMethod.Invoke(null, new object[] {inputData.DocumentElement, attrs});
				Transform t = SignedInfo.CanonicalizationMethodObject;
				t.Resolver = resolver;

				Type thisTransformType = typeof(Transform);
				PropertyInfo baseUriProperty = thisTransformType.GetProperty("BaseURI", BindingFlags.NonPublic | BindingFlags.Instance);
				// BaseURI is internal on Transform, so it is set through reflection before the
				// input is loaded.
				baseUriProperty.SetValue(t, baseUri, null);
				t.LoadInput(inputData);
				_digestedSignedInfoField.SetValue(this, t.GetDigestedOutput(hash));

                // Marks the digest as cached, so a later call made while SignedInfo's cache is
                // still valid returns _digestedSignedInfo without rehashing.
                bCacheValidField.SetValue(this, true);
                using (StreamReader reader = new StreamReader(t.GetOutput(typeof(Stream)) as Stream))
                {

                    string s = reader.ReadToEnd();

                    Console.WriteLine(s);
                }
            }

            var result = (byte[])_digestedSignedInfoField.GetValue(this);

            return result;
        }

        void GetC14NDigest2(HashAlgorithm hash, string prefix)
        {
            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            XmlElement xel = SignedInfo.GetXml();
            doc.AppendChild(doc.ImportNode(xel, true));
            Transform canonicalizationMethodObject = SignedInfo.CanonicalizationMethodObject;
            SetPrefix(prefix, doc.DocumentElement);
            canonicalizationMethodObject.LoadInput(doc);
            canonicalizationMethodObject.GetDigestedOutput(hash);
            using (StreamReader reader = new StreamReader(canonicalizationMethodObject.GetOutput(typeof(Stream)) as Stream))
            {

                string s = reader.ReadToEnd();
            }


        }

        /// <summary>
        /// Recurses into the children before renaming the node itself, and applies the prefix to
        /// every element regardless of its namespace. Attributes are not child nodes, so they keep
        /// their own prefixes.
        /// </summary>
        void SetPrefix(string prefix, XmlNode node)
        {

           
            foreach (XmlNode n in node.ChildNodes)
                SetPrefix(prefix, n);

            node.Prefix = prefix;
        }

 
    }
}
