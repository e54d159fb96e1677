/*
 * Exposes a single public static string of library file names separated by ';'; the constructor
 * does nothing.
 */
namespace CyteMex.Core.Common
{
    public class PKCS11
    {
        public PKCS11()
        {
        }
        public static string list = "VNPT-CA\\VNPT-CA PKI Token CSP\\wdpkcs.dll;etpkcs11.dll;eTPKCS11.dll;ostc1_csp11.dll;vdctdcsp11.dll;vnpt-ca_csp11.dll;BkavCA.dll;vnpt-ca_v34.dll;viettel-ca_v2_s.x64.dll;ShuttleCsp11_3003.dll;ngp11v211.dll;st3csp11.dll;gclib.dll;fpt-ca.dll;CA2_v34.dll;CA2_csp11.dll;psapkcs.dll;viettel-ca_v2.dll;gclib.dll";
    }
}
