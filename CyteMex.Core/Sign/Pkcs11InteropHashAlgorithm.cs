/*
 * Lists the digest algorithms available for PKCS#11-backed signing.
 */
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Org.BouncyCastle.Crypto;

namespace CyteMex.Core.Sign
{
    public enum Pkcs11InteropHashAlgorithm
    {
        SHA1,
        SHA256,
        SHA384,
        SHA512
    }
}
