using System;

namespace CyteMex.Host.Common
{
    /// <summary>
    /// The chosen certificate as GetCert returns it to the page. SerialNumber is the value that
    /// the sign calls take as CertSerial.
    /// </summary>
    public class CertificateInfo
    {
        public string SerialNumber { get; set; }
        public string Subject { get; set; }
        public string Issuer { get; set; }
        public DateTime ValidFrom { get; set; }
        public DateTime ValidTo { get; set; }
    }
}
