/*
 * Reads the current user's personal certificate store read-only and copies each certificate into a
 * new list, closing the store before returning. An empty store yields an empty list rather than
 * null.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace CyteMex.Core
{
    public class GetListCert
    {
        public List<X509Certificate2> CurrentUserCert()
        {
            var certificates = new List<X509Certificate2>();
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            var enumerator = store.Certificates.GetEnumerator();

            while (enumerator.MoveNext())
            {
                var x509Certificate2 = enumerator.Current;
                certificates.Add(x509Certificate2);
            }
            store.Close();
            return certificates;
        }
    }
}
