// Stand-in for iTextSharp 5's CertificateVerification, which iTextSharp.LGPLv2.Core does not have:
// hands on to PdfPkcs7.VerifyCertificate, which compares the date as given, so it gets UTC.
using System;
using System.Collections.Generic;
using System.Linq;
using Org.BouncyCastle.X509;

namespace iTextSharp.text.pdf.security
{
    public static class CertificateVerification
    {
        /// <summary>Returns null when the certificate is valid at the date, else why it is not.</summary>
        public static string VerifyCertificate(X509Certificate cert, ICollection<X509Crl> crls, DateTime calendar)
        {
            return PdfPkcs7.VerifyCertificate(cert, crls == null ? null : crls.Cast<object>().ToArray(), calendar.ToUniversalTime());
        }
    }
}
