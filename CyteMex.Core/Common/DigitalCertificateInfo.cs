/*
 * Searches the current user's personal certificate store for signing certificates and filters
 * them. GetListCert and GetFirstCert look certificates up by serial number and drop any that
 * VerifyCertificate rejects at a given signing time. GetAll and GetCertificatesFromStore filter by
 * subject or issuer text. init loads the certificate files from the Resources\certstore\root and
 * \trust folders beside the executable into static state that BuildCertificateChain reads through
 * getPolicy. Every store lookup opens the store and closes it in a finally block, so the handle is
 * released on every path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using log4net;
using iTextSharp.text.pdf.security;

namespace CyteMex.Core.Common
{
    public class DigitalCertificateInfo
    {
        /// <summary>
        /// Logger named after the declaring type through reflection. The lookup methods write most
        /// failures here and return an empty or partial result instead of throwing.
        /// </summary>
        private static readonly log4net.ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Static and shared by every instance. init replaces it for the whole process on each
        /// call, and it stays null until init has run once.
        /// </summary>
        static X509ChainPolicy policy;
        static List<X509Certificate2> exstore;
        /// <summary>
        /// Builds a new policy on each call. Every file in both folders is parsed as a certificate
        /// and added to the policy's ExtraStore, which lets chain building use those certificates
        /// while it looks for issuers; each one is also kept in exstore. A missing folder or an
        /// unreadable file throws out of the loop, leaving policy assigned but only partly filled.
        /// </summary>
        public void init()
        {
            policy = new X509ChainPolicy();
            exstore = new List<X509Certificate2>();
            string[] folderPath = new string[2] { Path.GetDirectoryName(Application.ExecutablePath) + "\\Resources\\certstore\\root", Path.GetDirectoryName(Application.ExecutablePath) + "\\Resources\\certstore\\trust" };
            foreach (string ipath in folderPath)
            {
                string[] certpath = Directory.GetFiles(ipath);
                foreach (string path in certpath)
                {
                    X509Certificate2 cert = new X509Certificate2(path);
                    policy.ExtraStore.Add(cert);
                    exstore.Add(cert);
                }
            }
            // Turns off revocation checking, so chain building makes no CRL or OCSP requests.
            policy.RevocationMode = X509RevocationMode.NoCheck;
        }

        /// <summary>
        /// Hands back the shared policy exactly as init left it; it is null before the first init
        /// call.
        /// </summary>
        private static X509ChainPolicy getPolicy()
        {
            return policy;
        }
        private static void InstallRoot()
        {
            string folderPath = Path.GetDirectoryName(Application.ExecutablePath) + "\\Resources\\certstore\\root";
            string[] certpath = Directory.GetFiles(folderPath);
            Install(new X509Store(StoreName.Root, StoreLocation.CurrentUser), certpath);
        }

        /// <summary>
        /// Like InstallRoot, this writes into the current user's Root store.
        /// </summary>
        private static void InstallTrust()
        {
            string folderPath = Path.GetDirectoryName(Application.ExecutablePath) + "\\Resources\\certstore\\trust";
            string[] certpath = Directory.GetFiles(folderPath);
            Install(new X509Store(StoreName.Root, StoreLocation.CurrentUser), certpath);
        }

        /// <summary>
        /// Installs the root folder first, then the trust folder.
        /// </summary>
        private static void InstallCertificate()
        {
            InstallRoot();
            InstallTrust();
        }

        /// <summary>
        /// Opens and closes the store around each single certificate. On Windows, adding to the
        /// current user's Root store can show a confirmation prompt for each certificate. A file
        /// that cannot be parsed throws, and the files after it are not installed.
        /// </summary>
        private static void Install(X509Store st, string[] fileEntries)
        {
            foreach (string cert in fileEntries)
            {
                X509Certificate2 c = new X509Certificate2(cert);
                st.Open(OpenFlags.ReadWrite);
                st.Add(c);
                st.Close();
            }
        }
        /// <summary>
        /// Takes its chain settings from the policy that init fills. The Boolean result of Build is
        /// not used, so the elements come back whether or not the chain validated, ordered from the
        /// given certificate toward its root.
        /// </summary>
        private static IEnumerable<X509ChainElement> BuildCertificateChain(X509Certificate2 primaryCert)
        {

            X509Chain chain = new X509Chain();

            chain.ChainPolicy = getPolicy();

            chain.Build(primaryCert);
            return chain.ChainElements.Cast<X509ChainElement>();
        }
        /// <summary>
        /// The serial argument may hold several serial numbers joined by ';'. For example,
        /// "01AB;02CD" runs two store searches. Matches are checked against datesign rather than
        /// the current time. The method returns every certificate that passes, and it throws only
        /// when none pass and at least one was rejected.
        /// </summary>
        public static List<X509Certificate2> GetListCert(string serial, DateTime datesign)
        {
            string[] lstserial = serial.Split(';');
            string error = "";
            List<X509Certificate2> rCert = new List<X509Certificate2>();
            X509Store nsStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            try
            {
                nsStore.Open(OpenFlags.OpenExistingOnly);
                foreach (string Serial in lstserial)
                {
                    // validOnly is false, so expired certificates still come back here and are
                    // judged against datesign by VerifyCertificate.
                    X509Certificate2Collection nsCol = nsStore.Certificates.Find(X509FindType.FindBySerialNumber, Serial, false);
                    foreach (X509Certificate2 cert in nsCol)
                    {
                        // A time of exactly midnight is read as a date-only value and widened to
                        // the end of that day. For example, 00:00:00.000 becomes 23:59:59.999 of
                        // the same day. After the first widening the value is no longer midnight,
                        // so later certificates see the same widened time.
                        if (datesign == datesign.Date)
                        {
                            datesign = datesign.AddDays(1).AddMilliseconds(-1);
                        }

                        // A non-null message means the certificate was rejected. error keeps only
                        // the most recent rejected serial.
                        if (VerifyCertificate(cert, datesign) != null)
                        {
                            error = "Chứng thư " + Serial + " hết hạn";
                            continue;
                        }

                        rCert.Add(cert);
                    }
                }
                // If nothing was rejected and nothing matched, an empty list is returned instead
                // of an exception.
                if (rCert.Count == 0 && error.Length > 0)
                {
                    throw new CertificateException(error);
                }
                return rCert;
            }
            catch (CertificateException ex)
            {
                // Rethrown so that the general handler below does not log this exception and
                // swallow it.
                throw ex;
            }
            catch (Exception ex)
            {
                _logger.Error("Get Certificates From Store with serial" + serial + " is failed " + ex);
                // Any other failure, such as the store failing to open, is logged, and whatever
                // was collected so far is returned.
                return rCert;
            }
            finally
            {
                nsStore.Close();
            }
        }

        /// <summary>
        /// Re-parses the certificate's raw DER bytes into a BouncyCastle certificate for the
        /// iTextSharp check. The CRL collection passed is null, so the result depends only on the
        /// certificate and the given time. Null means the certificate is accepted; any string
        /// describes why it was rejected.
        /// </summary>
        private static string VerifyCertificate(X509Certificate2 certificate, DateTime signDate_Invalid)
        {
            Org.BouncyCastle.X509.X509CertificateParser bouncyparser = new Org.BouncyCastle.X509.X509CertificateParser();
            //lay chung thu 
            Org.BouncyCastle.X509.X509Certificate primarycertificate = bouncyparser.ReadCertificate(certificate.GetRawCertData());
            return CertificateVerification.VerifyCertificate(primarycertificate, null, signDate_Invalid);
        }


        /// <summary>
        /// Returns the first certificate with this serial that VerifyCertificate accepts, or null.
        /// Unlike GetListCert, the time is used as given, with no end-of-day widening. Every
        /// exception is logged and turned into null.
        /// </summary>
        public static X509Certificate2 GetFirstCert(string serial, DateTime signDate_Invalid)
        {
            X509Store nsStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            try
            {
                nsStore.Open(OpenFlags.OpenExistingOnly);
                X509Certificate2Collection nsCol = nsStore.Certificates.Find(X509FindType.FindBySerialNumber, serial, false);
                foreach (X509Certificate2 cert in nsCol)
                {
                    if (VerifyCertificate(cert, signDate_Invalid) != null)
                    {
                        continue;
                    }
                    return cert;
                }
                return null;
            }
            catch (Exception ex)
            {
                _logger.Error("Get Certificates From Store with serial" + serial + " is failed " + ex);
                return null;
            }
            finally
            {
                nsStore.Close();
            }
        }

        private static X509Certificate2Collection check(X509Certificate2Collection col)
        {

            X509Certificate2Enumerator en = col.GetEnumerator();
            while (en.MoveNext())
            {
                X509Certificate2 cert = en.Current;
                var chainElements = BuildCertificateChain(cert);
                if (chainElements == null || chainElements.Count() < 3)
                {
                    continue;
                }
            }
            return col;
        }
        /// <summary>
        /// Keeps a certificate if its subject contains "mst" or its issuer contains one of the
        /// listed names, compared case-insensitively as substrings. The else-if chain adds each
        /// certificate at most once, even when several tests would match. Both unaccented and
        /// accented spellings of one organization name are tested.
        /// </summary>
        public static X509Certificate2Collection GetAll()
        {
            X509Store nsStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            try
            {
                nsStore.Open(OpenFlags.OpenExistingOnly);
                X509Certificate2Collection nsCol = new X509Certificate2Collection();
                X509Certificate2Enumerator en = nsStore.Certificates.GetEnumerator();
                while (en.MoveNext())
                {
                    X509Certificate2 cert = en.Current;
                    // Both sides are lower-cased, so "MST=", "mst=" and "Mst" in the subject all
                    // match.
                    if (cert.Subject.ToLower().Contains(("MST").ToLower()))
                    {
                        nsCol.Add(cert);
                    }
                    else if (cert.GetIssuerName().ToLower().Contains(("CN=Co quan chung thuc so").ToLower()))
                    {
                        nsCol.Add(cert);
                    }
                    else if (cert.GetIssuerName().ToLower().Contains(("CN=CA phục vụ các cơ quan").ToLower()))
                    {
                        nsCol.Add(cert);
                    }
                    else if (cert.GetIssuerName().ToLower().Contains(("O=Ban Co yeu").ToLower()) || cert.GetIssuerName().ToLower().Contains(("O=Ban Cơ yếu").ToLower()))
                    {
                        nsCol.Add(cert);
                    }
                }
                return nsCol;
            }
            catch (Exception ex)
            {
                _logger.Error("Get Certificates From Store " + ex);
                return new X509Certificate2Collection();
            }
            finally
            {
                nsStore.Close();
            }
        }
        /// <summary>
        /// Get certificate from store with MST
        /// </summary>
        /// <param name="Mst"></param>
        /// <returns></returns>
        public static X509Certificate2Collection GetCertificatesFromStore(string Mst)
        {
            X509Store nsStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            try
            {
                nsStore.Open(OpenFlags.OpenExistingOnly);
                X509Certificate2Collection nsCol = new X509Certificate2Collection();
                if (!String.IsNullOrEmpty(Mst))
                {
                    // validOnly is true, so only certificates that Windows currently considers
                    // valid are returned.
                    nsCol = nsStore.Certificates.Find(X509FindType.FindBySubjectName, Mst, true);
                    _logger.Info("FindBySubjectName MST " + Mst);
                }
                else
                    nsCol = nsStore.Certificates.Find(X509FindType.FindByIssuerName, "", true);
                // The fallback adds to the collection that Find returned, which is separate from
                // the store, so the store itself is not changed. This loop does no validity
                // filtering.
                if (nsCol.Count <= 0)
                {
                    X509Certificate2Enumerator en = nsStore.Certificates.GetEnumerator();
                    while (en.MoveNext())
                    {
                        X509Certificate2 cert = en.Current;
                        if (cert.GetIssuerName().ToLower().Contains(("CN=Co quan chung thuc so").ToLower()))
                        {
                            nsCol.Add(cert);
                        }
                        else if (cert.GetIssuerName().ToLower().Contains(("CN=CA phục vụ các cơ quan").ToLower()))
                        {
                            nsCol.Add(cert);
                        }
                        else if (cert.GetIssuerName().ToLower().Contains(("O=Ban Co yeu").ToLower()) || cert.GetIssuerName().ToLower().Contains(("O=Ban Cơ yếu").ToLower()))
                        {
                            nsCol.Add(cert);
                        }
                    }
                }
                return nsCol;
            }
            catch (Exception ex)
            {
                _logger.Error("Get Certificates From Store " + ex);
                return new X509Certificate2Collection();
            }
            finally
            {
                nsStore.Close();
            }
        }
    }
    internal class Images
    {

        internal static string Background = "iVBORw0KGgoAAAANSUhEUgAAAZgAAABcCAYAAABTNaNDAAAAGXRFWHRTb2Z0d2FyZQBBZG9iZSBJbWFnZVJlYWR5ccllPAAAAyJpVFh0WE1MOmNvbS5hZG9iZS54bXAAAAAAADw/eHBhY2tldCBiZWdpbj0i77u/IiBpZD0iVzVNME1wQ2VoaUh6cmVTek5UY3prYzlkIj8+IDx4OnhtcG1ldGEgeG1sbnM6eD0iYWRvYmU6bnM6bWV0YS8iIHg6eG1wdGs9IkFkb2JlIFhNUCBDb3JlIDUuMy1jMDExIDY2LjE0NTY2MSwgMjAxMi8wMi8wNi0xNDo1NjoyNyAgICAgICAgIj4gPHJkZjpSREYgeG1sbnM6cmRmPSJodHRwOi8vd3d3LnczLm9yZy8xOTk5LzAyLzIyLXJkZi1zeW50YXgtbnMjIj4gPHJkZjpEZXNjcmlwdGlvbiByZGY6YWJvdXQ9IiIgeG1sbnM6eG1wPSJodHRwOi8vbnMuYWRvYmUuY29tL3hhcC8xLjAvIiB4bWxuczp4bXBNTT0iaHR0cDovL25zLmFkb2JlLmNvbS94YXAvMS4wL21tLyIgeG1sbnM6c3RSZWY9Imh0dHA6Ly9ucy5hZG9iZS5jb20veGFwLzEuMC9zVHlwZS9SZXNvdXJjZVJlZiMiIHhtcDpDcmVhdG9yVG9vbD0iQWRvYmUgUGhvdG9zaG9wIENTNiAoV2luZG93cykiIHhtcE1NOkluc3RhbmNlSUQ9InhtcC5paWQ6NDU1MENGNEI3REQzMTFFOUE1QkFBNkMzMTM2Q0NDOEIiIHhtcE1NOkRvY3VtZW50SUQ9InhtcC5kaWQ6NDU1MENGNEM3REQzMTFFOUE1QkFBNkMzMTM2Q0NDOEIiPiA8eG1wTU06RGVyaXZlZEZyb20gc3RSZWY6aW5zdGFuY2VJRD0ieG1wLmlpZDo0NTUwQ0Y0OTdERDMxMUU5QTVCQUE2QzMxMzZDQ0M4QiIgc3RSZWY6ZG9jdW1lbnRJRD0ieG1wLmRpZDo0NTUwQ0Y0QTdERDMxMUU5QTVCQUE2QzMxMzZDQ0M4QiIvPiA8L3JkZjpEZXNjcmlwdGlvbj4gPC9yZGY6UkRGPiA8L3g6eG1wbWV0YT4gPD94cGFja2V0IGVuZD0iciI/PlaIR2IAAA2BSURBVHja7N15XJRlAgfw5z1mmEFUZBEQBRG88QAVFGQREbUsNQ/cSNFMDTwIL/CqVbNSNDM0Vo11zTKzMA9C8hYRUQrNO7wVyRQvNGCGmfed2XlwcUlniJFBmeH3fe0TvDPv4fPH+/M5X95926taAgAAYGIsigAAABAwAABgNvgnft+HIgEAgCoINhQw5NKAH3qhfAAAwFgeyf33lv8dTWQAAFAtEDAAAICAAQAABAwAACBgAAAAEDAAAPACbc35ttupW7/YIWAAAMAkMq8fcAtL6rfyUG5aUHtH73sIGAAAqLIZuybGTkgJ/4r+vKTPykWVPY5H0QEAgD4Hr+1zn7d/+tI7xbftdbWW4+uHJEcZczwCBgAAnrIqe9ngz7PjowlhAl1tm603NlwQMAAA8JSo1NHzD+XuD+IYPrCutO7W+JfWjHmW8yBgAADgsUEbe669/iDXVcJJAwVRSJsd+NEcd7sWqmc5Fzr5AQCAHL2R5RTypU9Sni5ceJYPLlYXkz4er2wP8Xj57LOeEzUYAIBa7tjvPzlM3jFmjVJQ9uNZCSlSFxK/JgGLh3mGf1mV86IGAwBQi2Xk7neP/GH41yVCST+e4YlSVJBmDVqQUV7jV3o7++YjYAAAwGhHbxxxmrYjYrXuxxCWYYlaoyZ1pfXIO11ntGlSzzW3qudHwAAA1EJHrh90HZ8S/pWWaEvDRaPVlP433mdqLzdb98tNbZtpEDAAAGBcuOQddJ2yY2xiWc2FUqiLyTDP8DF+jQPTPexaqkxxHXTyAwDUImfyT9hO2j5qHctwQf8PlyLi79qDDGr9+kY3Ow/BVNdCDQYAoJa4dO+8dGLqn8NFJapI43pNSWTnKY73FffsTHk9BAwAQC0xY/ekhGJV0YCycNFoRcKzPJnkG0NErch2cw3IQ8AAAIBRpu2MmH214JJ7WbhQSkFJwtqPJo51nB15ViKY+poIGAAAC7f8yKLX067s7k1n6JftUwjFxM8lkPg36eFyX3HX3qtR5zsIGAAAqLTUC1s6rT+5ZoyEkwSV7RM0amJv7UCGtR1Jcgsuu4c0f/blYBAwAAC1UHJOku97+6YtZRgmpGyfVrfR+S5h7d4kD5UFfu0cvY9V1/URMAAAFujw9XTXBQdmLeRZPoghzOP9CrWC9HDrTRrKnbrayhoUtHFoV4iAAQCASqPhosuV4PLhohZVxLW+G+nSyI8oRaWsp0ffnOq8BwQMAICFidk1fmZ+0U0njuEe76NNYxwnIQGuwYRjeCLjZMrqvg/M5AcAsCDjU0Z8mJWXESDlrALL76e1F28nX9LYxoXGTU9XW7er1X0vqMEAAFiIuWkxk/SFi6gVSAOZPeno0JlYS6y7ixqR9Xb2ya/u+0HAAABYgNXZ8a8l5ySFPhkutGmM1W3ejj6kk7MvOXXruNdwr7f2PY97QsAAAJg5uoBl+rW9vViGDXzyMzok2dnGhbzSahBJPbd1Wr+WA5Of132hDwYAwIwdu5HlNHH7qHWiVuwjYSV/DhfdRv+Eth1BDuemj3OwcSr2deme97zuDTUYAAAzdeLmUfvx28O/EjRCn/JrjJVRqpXk1ZZDdD8x5OytU+0nd5+14XneHwIGAMAMnb/7q/X0XZErNVpNCMdyT4eLoCBdnLoRP5e/k8TsFVs/7PvplOd9j2giAwAwM1cLLrNTfhybWKC4P1RfuKg1atLIugkJbTeCJBxZ+kWUX0yiKV6BjIABALBws/dErcgvuvWGvnChnfpS1ooM7/AW2XJm46Im9VyEwZ5hmS/iPhEwAABmZEJK+ILzd3Na0xeFPU1LRFEkb3QYTX69fYZcunux+d6xP4e+qHtFwAAAmIn302ZGZuUdCii/9H55alEgPs7+RCmUkF3nU/asGrQ+6kXeLwIGAMAMfHNqbfCWnI1hVk9MpCxDm8Yayh2JjbQuScn5PnWSf0x858ZdbyJgAADAoFO3frGLy5g314rXHy50tr4VY0WkrJRk5x3ZGuLRb/eoTm/vetH3jWHKAAA1XFTq6LVSThpYfun98uEiYSS6cJGRB4qCZHe75hfnhSz+V024bwQMAEANFr55YHyh6mE9fRMpKU63WTEyXdJoia3M7t5/hiTF1JR7R8AAAFRC9o0jTjm3T9s8z2t+lrVkGF2ckmf1d+pTMlaue5BzRNAKybN6vj+3JpUZ+mAAACpw7PefHB7NO8l3YBiGNLN1vzyyY+TKAa2HZlfndfde3tF6zbGEiTJeZrDfhYYLp3uMKwRFSmzg3AXdXP6ei4ABADATU3aMSyxSFQ6QctLS3689uBo0N21687w/rq2Y4DNtU3Vd9929k+MlnMRguEgYKZEQK6ISVckvtxqwfUCb6g08BAwAgAn9++iKAQ+UBba6WsTjffQ1xBzHBepqFxobiU3hSK+IHaa+7qjNg5epNCrpk6sjl4ULbRKTMXKipUOTbRxvzgn68POaWH4IGAAAA7Zf2DKIjt7S95nu4R8UnxVH6slsC15r/Y8jprpm/OGFbxy/9XMXOV8ngMbJk+hIMto0Vho2Ws3WhX3io2tq+aGTHwBAj2sFl9kbD/Oa0H4Xg/9CZ/mgj9LfXUCXzTfFNX/6LdN53YnVEXLeWm+4lM134XVbiaBMGef7TnwL+9ZKBAwAgBn5Q/VHPaWoDNE396R8bUInZOrOt1fnPrhS5edp7K7xK3nWcL8LTyREyshK+138mwYeDOv4ZlpNLkMEDACAHj//lukv5SR//RBlWPJAeX9wzK4JCVW53rSdkTMfljywNTTfhdE9rmWsrHRJGLm0TmHcSwmLa3oZImAAAPRQa1RStaiu1Hd1tQ5y7s7Ztu/tnTL5Wa71/dkN/rsvbX9FyhleCkbGWJV27isEReq84EWzzKEMETAAAHrkF950MlSb0IfOV0k+t2nIt6fXBRlznSv3L/FxB/+5QM7LAwyFC89IiEQXMCViSfJrbUOTurnWrPkuCBgAACNwLCdojTxGJpEHLD40z6jZ9LG7JyRoiDbY0GAClo4aY2RE1IqkYR3H/NjAeV+YSxkiYAAA9HCyaXyDzjMxBvO/7a2tQ5dW5vsrshYPu2jw5WGPai+0U5+hS8FohOT3e388zZzKEAEDAKCHp0PH41qtNsPY4+i6YUdvZPlm5WU0qeh7J28ds0s8ujzaqoKlYOhwZDpjv0RQpLztE7XC06HDQwQMAICZ823sf+PlFgO3KQVFBm2eMoaEkwYsz4qbUdF3pu2MWC3jZf6GH84MsWLlRNSIxNOx48kR3mP3mFsZImAAAAxY1Puzj9cMTAptZd/2M7VGnVb5WgxPzuSf8PrxwjYvfZ/P2RM99U7xbQeW4Yih2gttGmN1m0YrJscGzp1vjuWHgAEAqEBn56431w9OjvJx9ssUNMK+yh4n5awClmYueO/J/ZvPfuOfcn7zIKsKhiTTpjEp82ghy9D2I752t2uhQsAAAFioVf2/niNqBV7fEi56H64MS+4p7tjP3T99Utm+7N8OO88/EBsnl1gHGDqOKW0ak5UGjVwiV07yi/nOXMsMAQMAUElh7Uev1dUq0o2oxQT+cG5TaOb1A27099l7ouNpzcbQ9x81jVmVvuOFrjUW7j0u0ZzLC6spAwBUUmz3eV9sy0kKFTRqUtEaZeVJWGmgrhazxE5uf+e+8q4dx/IG44W+/pgGDF0Opr6sQcEIrzF7zLm8UIMBADDC5G4z43S1i0oPX6YTKB8qHwy9cv9CpC5cgiv4ZmnTGA0ulUaVMtxr9FpzLysEDACAEUI9w9NbN2x3WtAIlT6GhoyhEWOP6i70DZWS0tWSNbqtvlX9grCOo/eZe1khYAAAjDSvx+IYtajKMNX56HBkOiyZUqoVqVF+sUssoZwQMAAARtLVYApHeUesppMwq3quso59GjJ0WHKwR9+dfVv2P4mAAQCopab6vbv+b9YN8zVGrlf2ZLhwDFe6HAw9j0wiL17Q+5PlllJGCBgAgGc0P2hJjDEd/vo8WsySocOSUyN8ouMtqXwQMAAAzyigafDl/q2Gfq8Lh3Rjjy3r2KcbHTDQsmGbs4PbvX4EAQMAAKU+6LXsU/s6DvnGLohJay1SYvWoD4aXfveembylEgEDAPAcxfVOmCiI6krXYspqLxzDE6WgSI3wjY5v1sBDsLRyQcAAAFRRp0a++ZE+U5cJlVxxmdZe6CuQadMYneE/2DMs0xLLBQEDAGACEV2it9pbO+T/1VswS1dL1tVeGC1D5BLrDQv7xkdbapkgYAAATGRAq6FJSrEk469qL1JGSlRiScoHfT6Z4unYsQABAwAAFZrgO30Ty7Caipb0pxMq6WKZHZt0PtbJ2TffkssDAQMAYEIjO4xLrGhuDF2XrEgsShvTaUKCpZcFAgYAwISm+M9Z72bb/KJao0rT97lCKE73aeyf6d3IsmsvCBgAgGqwJWzf6Fb2nmcVgiKjWF1c2iSmEkvS6Sgz3f7Tq/qvn1MbygEvHAMAqAYbhqRM3H9lV8v8ot+drSV1Cl3qu131cupypzaVAQIGAKCa9GzW57zuf+dr698fTWQAAICAAQAABAwAANRyT/XBeCT334tiAQAAUwdMMIoEAABMAU1kAACAgAEAAPPxXwEGABjwaSgx5Gu/AAAAAElFTkSuQmCC";
    }
}
