/*
 * Lets iTextSharp sign a PDF on a PKCS#11 token. iTextSharp reads the digest and key names from
 * the two getters and then passes the signed attributes to Sign. Sign hashes them itself and
 * leaves only the padding and the RSA operation to the token.
 */
using CyteMex.Core.Common;
using iTextSharp.text.pdf.security;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Org.BouncyCastle.Security;
using System;

namespace CyteMex.Core.Sign
{
    /// <summary>
    /// Signs a PDF's signed attributes with the RSA private key of a logged-in token session:
    /// SHA-256, wrapped in a DigestInfo, then CKM_RSA_PKCS on the token.
    /// </summary>
    public class Pkcs11RsaSignature2 : IExternalSignature
    {
        private readonly SignedSession session;
        private readonly Pkcs11InteropHashAlgorithm hashAlgorithm = Pkcs11InteropHashAlgorithm.SHA256;

        public Pkcs11RsaSignature2(SignedSession session)
        {
            this.session = session;
        }

        public string GetHashAlgorithm()
        {
            return "SHA-256";
        }

        public string GetEncryptionAlgorithm()
        {
            return "RSA";
        }

        public byte[] Sign(byte[] message)
        {
            // The enum's name, SHA256, is the name DigestUtilities looks up; GetHashAlgorithm must
            // name the same digest or the signer info would not match the signature.
            byte[] hash = DigestUtilities.CalculateDigest(hashAlgorithm.ToString(), message);
            // CKM_RSA_PKCS pads but does not hash, so the DigestInfo with the SHA-256 OID has to
            // be built here.
            byte[] digestInfo = Pkcs11SignedXml.CreateDigestInfo(hash, "2.16.840.1.101.3.4.2.1");

            var keys = Pkcs11SignedXml.FindPrivateKeys(session, session.Label);
            if (keys.Count == 0)
                throw new Exception("PKCS11 Key not found");
            ISession token = session.Session;
            using (var mechanism = token.Factories.MechanismFactory.Create(CKM.CKM_RSA_PKCS))
            {
                // When several keys carry the label, only the first found is used.
                return token.Sign(mechanism, keys[0], digestInfo);
            }
        }
    }
}
