/*
 * Finds a signing certificate on a PKCS#11 hardware token whose serial number matches a
 * caller-supplied list and is still valid at the signing date, and unlocks the token with a PIN.
 * getSession first re-checks a session cached under the serial-list string, and otherwise
 * createNewSession loads each driver library from a downloaded or built-in list and scans every
 * token slot. Matching certificates go through VerifyCertificate, and the first one that passes is
 * returned with its open session, certificate and label. Login must then be called on the result
 * before the session can be used for private-key operations.
 */
using iTextSharp.text.pdf.security;
using log4net;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using CyteMex.Host.Forms;
using System.Net;
using Org.BouncyCastle.X509;

namespace CyteMex.Core.Common
{
    public class SignedSession
    {

        /// <summary>
        /// Outcome of Login. SessionNull means no session was found, Canceled means the PIN dialog
        /// was dismissed, and Fail covers exhausted PIN attempts and unrecognised session states.
        /// </summary>
        public enum Resp
        {
            SessionNull,
            Canceled,
            Fail,
            Ok
        }

        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public ISession Session { get; set; }
        /// <summary>
        /// Collects one line per matching serial whose certificate failed verification, so a caller
        /// can explain why Session is null.
        /// </summary>
        public string Message { get; set; }
        public X509Certificate2 Certificate { get; set; }
        public string Label { get; internal set; }

        /// <summary>
        /// Shared by all instances and keyed by the whole serial-list string, so "A;B" and "B;A"
        /// are cached separately. A null key makes the dictionary throw, and the surrounding empty
        /// catch blocks absorb that.
        /// </summary>
        private static Dictionary<string, ISession> cacheSession = new Dictionary<string, ISession>();
        private static Pkcs11InteropFactories factories = new Pkcs11InteropFactories();

        public Resp Login()
        {
            // A session already logged in as user returns Ok without prompting. A public session
            // prompts for the PIN up to three times, and after three incorrect PINs the loop ends
            // and Fail is returned.
            if (Session == null) return Resp.SessionNull;
            var sInfo = Session.GetSessionInfo();
            if (sInfo.State == CKS.CKS_RO_PUBLIC_SESSION || sInfo.State == CKS.CKS_RW_PUBLIC_SESSION)
            {
                var ms = "Vui lòng nhập mã PIN";
                for (int i = 0; i < 3; i++)
                {
                    var frm = new frm_Password(ms);
                    var result = frm.ShowDialog();
                    if (result == DialogResult.OK)
                    {
                        try
                        {
                            Session.Login(CKU.CKU_USER, frm.PIN);
                            return Resp.Ok;
                        }
                        catch (Pkcs11Exception ex)
                        {
                            if (ex.RV == CKR.CKR_USER_ALREADY_LOGGED_IN)
                            {
                                return Resp.Ok;
                            }
                            // Only an incorrect PIN retries, with a changed prompt. Any other
                            // token error leaves Login as an exception.
                            if (ex.RV != CKR.CKR_PIN_INCORRECT)
                            {
                                throw ex;
                            }
                            ms = "Mã PIN không đúng, vui lòng nhập lại";
                        }
                    }
                    else return Resp.Canceled;
                }
            }
            else if (sInfo.State == CKS.CKS_RO_USER_FUNCTIONS || sInfo.State == CKS.CKS_RW_USER_FUNCTIONS)
                return Resp.Ok;
            return Resp.Fail;
        }

        /// <summary>
        /// lstSerial holds serial numbers separated by ';', compared case-insensitively. For
        /// example, "0A1B;FF02" matches a certificate whose serial string is "ff02".
        /// </summary>
        public static SignedSession getSession(string lstSerial, DateTime signDate)
        {
            ISession session = null;
            try
            {
                cacheSession.TryGetValue(lstSerial, out session);
            }
            catch
            {

            }
            // A cached session is searched again because the token may have been removed or its
            // certificates may have changed. The first certificate that matches and passes
            // verification is returned, and expired matches are skipped without a Message.
            if (session != null)
            {
                var objAttr = new List<IObjectAttribute>()
                {
                    session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS,CKO.CKO_CERTIFICATE),
                    session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CERTIFICATE_TYPE,CKC.CKC_X_509)
                };
                var objs = session.FindAllObjects(objAttr);
                if (objs.Count > 0)
                {
                    if (lstSerial != null && lstSerial.Length > 0)
                    {
                        foreach (var obj in objs)
                        {
                            var attList = new List<CKA>() { CKA.CKA_VALUE, CKA.CKA_LABEL };
                            var attValues = session.GetAttributeValue(obj, attList);
                            var bValue = attValues[0].GetValueAsByteArray();
                            var label = attValues[1].GetValueAsString();
                            X509Certificate2 cert = new X509Certificate2(bValue);
                            var sns = lstSerial.Split(';');
                            foreach (var sn in sns)
                            {
                                if (cert.GetSerialNumberString().ToLower().Equals(sn.ToLower()))
                                {
                                    if (null != VerifyCertificate(cert, signDate))
                                        continue;
                                    return new SignedSession()
                                    {
                                        Session = session,
                                        Certificate = cert,
                                        Label = label
                                    };
                                }
                            }
                        }
                    }
                }
                // Nothing usable was found in the cached session, so a fresh scan of every driver
                // library follows.
                session = null;
            }

            if (session == null)
            {
                var newSession = createNewSession(lstSerial, signDate);
                if (newSession.Session != null)
                {
                    try
                    {
                        // Only a successful scan is cached, and it replaces any stale entry for
                        // the same serial list.
                        cacheSession[lstSerial] = newSession.Session;
                    }
                    catch { }
                }
                return newSession;
            }
            return null;
        }

        /// <summary>
        /// Returns null when the certificate is acceptable at signDate_Invalid and a descriptive
        /// string otherwise. No CRLs are passed in, and callers treat any non-null result as
        /// expiry.
        /// </summary>
        private static string VerifyCertificate(X509Certificate2 certificate, DateTime signDate_Invalid)
        {
            var bouncy_cert = new X509CertificateParser().ReadCertificate(certificate.GetRawCertData());
            return CertificateVerification.VerifyCertificate(bouncy_cert, null, signDate_Invalid);
        }
        /// <summary>
        /// Caps each download request at 3000 ms, so an unreachable list server falls back quickly
        /// to the built-in list.
        /// </summary>
        private class MyWebClient : WebClient
        {
            protected override WebRequest GetWebRequest(Uri uri)
            {
                WebRequest w = base.GetWebRequest(uri);
                w.Timeout = 3000;
                return w;
            }
        }

        private static SignedSession createNewSession(string lstSerial, DateTime signDate)
        {
            SignedSession signSession = new SignedSession();
            string dllList = "";

            try
            {
                using (WebClient wc = new MyWebClient())
                {
                    // ServicePointManager is process-wide, so this forces TLS 1.2 for other
                    // connections in the process too.
                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    var address = "https://signing.example/pkcs11";
                    dllList = wc.DownloadString(new Uri(address));
                }
            }
            catch (Exception ex)
            {
                _logger.Error("MyWebClient" + ex);
                // Fallback list used when the download fails for any reason. It has the same
                // ';'-separated format, and entries may be bare file names or relative paths.
                dllList = @"VNPT-CA\VNPT-CA PKI Token CSP\wdpkcs.dll;etpkcs11.dll;eTPKCS11.dll;ostc1_csp11.dll;vdctdcsp11.dll;vnpt-ca_csp11.dll;BkavCA.dll;vnpt-ca_v34.dll;viettel-ca_v2_s.x64.dll;ShuttleCsp11_3003.dll;ngp11v211.dll;st3csp11.dll;gclib.dll;fpt-ca.dll;CA2_v34.dll;CA2_csp11.dll;psapkcs.dll;viettel-ca_v2.dll;gclib.dll";
            }

            // Ten file thu vien trinh dieu khien
            var dlls = dllList.Split(';');


            foreach (var dll in dlls)
            {
                try
                {
                    // A library that cannot be loaded throws UnmanagedException, which is
                    // swallowed so the scan moves on to the next entry.
                    IPkcs11Library pkcs11 = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, dll, AppType.MultiThreaded);
                    ILibraryInfo lInfo = pkcs11.GetInfo();
                    List<ISlot> slots = pkcs11.GetSlotList(SlotsType.WithTokenPresent);
                    foreach (var s in slots)
                    {
                        // A read-only session is enough to read certificates, and the PIN login
                        // happens later through Login.
                        var session = s.OpenSession(SessionType.ReadOnly);
                        var objAttr = new List<IObjectAttribute>()
                        {
                            session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS,CKO.CKO_CERTIFICATE),
                            session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CERTIFICATE_TYPE,CKC.CKC_X_509)
                        };
                        var objs = session.FindAllObjects(objAttr);
                        if (objs.Count > 0)
                        {
                            if (lstSerial != null && lstSerial.Length > 0)
                            {
                                foreach (var obj in objs)
                                {
                                    var attList = new List<CKA>() { CKA.CKA_VALUE, CKA.CKA_LABEL };
                                    var attValues = session.GetAttributeValue(obj, attList);
                                    var bValue = attValues[0].GetValueAsByteArray();
                                    var label = attValues[1].GetValueAsString();
                                    X509Certificate2 cert = new X509Certificate2(bValue);
                                    var sns = lstSerial.Split(';');
                                    foreach (var sn in sns)
                                    {
                                        if (cert.GetSerialNumberString().ToLower().Equals(sn.ToLower()))
                                        {
                                            // An expired match is recorded in Message and scanning
                                            // continues, so a valid certificate on another token
                                            // can still win.
                                            if (null != VerifyCertificate(cert, signDate))
                                                signSession.Message += sn + " đã hết hạn\n";
                                            else
                                            {
                                                // The session is returned still open, and it is not
                                                // closed on this path.
                                                signSession.Session = session;
                                                signSession.Certificate = cert;
                                                signSession.Label = label;
                                                return signSession;
                                            }

                                        }
                                    }
                                }
                            }
                        }
                        // Sessions with no valid match are closed before moving to the next slot.
                        session.CloseSession();
                    }

                }
                catch (UnmanagedException)
                {
                }
                catch (Pkcs11Exception ex)
                {
                    _logger.Error("Token " + dll + ": " + ex.Message);
                }
            }

            // If nothing matched, Session stays null and Message carries any expiry notes gathered
            // across all tokens.
            signSession.Session = null;
            return signSession;
        }
    }
}
