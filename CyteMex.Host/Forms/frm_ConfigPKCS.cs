/*
 * Changes a token's user PIN from outside any signing session. Reset tries each library named in
 * the semicolon-separated PKCS11.list and each slot with a token present. In each slot it opens a
 * session and asks HoldsSerial whether one of the token's X.509 certificates has the wanted
 * serial, and only then logs in and sets the new PIN.
 */
using CyteMex.Core.Common;
using log4net;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace CyteMex.Host.Forms
{
    public class frm_ConfigPKCS : Form
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(frm_ConfigPKCS).Name);

        /// <summary>
        /// Changes the PIN of the token that holds the certificate with this serial, trying each
        /// PKCS#11 library of PKCS11.list, past slots that cannot be opened (a blank token). Returns 0
        /// when done, else the token's error code (a wrong PIN) or 1 when no token holds the serial.
        /// </summary>
        public int Reset(string pin, string newPin, string serial)
        {
            var factories = new Pkcs11InteropFactories();
            // Split keeps empty entries, so a trailing semicolon yields an empty name; a library
            // that fails to load with UnmanagedException is passed over for the next one.
            foreach (string dll in PKCS11.list.Split(';'))
            {
                try
                {
                    IPkcs11Library library = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, dll, AppType.MultiThreaded);
                    foreach (ISlot slot in library.GetSlotList(SlotsType.WithTokenPresent))
                    {
                        ISession opened;
                        try
                        {
                            // ReadWrite because SetPin changes the token.
                            opened = slot.OpenSession(SessionType.ReadWrite);
                        }
                        catch (Pkcs11Exception ex)
                        {
                            _logger.Error("Reset PIN: slot " + slot.SlotId + ": " + ex.Message);
                            continue;
                        }
                        using (ISession session = opened)
                        {
                            if (!HoldsSerial(session, serial))
                                continue;
                            try
                            {
                                // An already-logged-in token is accepted as it is; any other login
                                // error, such as a wrong PIN, goes to the outer catch and ends the
                                // search with its code.
                                session.Login(CKU.CKU_USER, pin);
                            }
                            catch (Pkcs11Exception ex) when (ex.RV == CKR.CKR_USER_ALREADY_LOGGED_IN)
                            {
                            }
                            session.SetPin(pin, newPin);
                            return 0;
                        }
                    }
                }
                catch (UnmanagedException)
                {
                }
                catch (Pkcs11Exception ex)
                {
                    _logger.Error("Reset PIN " + serial + ": " + ex.Message);
                    // The CKR code as an int, e.g. CKR_PIN_INCORRECT (0xA0) gives 160; a
                    // Pkcs11Exception from GetSlotList or HoldsSerial also ends the whole search
                    // here, not just that slot.
                    return (int)ex.RV;
                }
            }
            // Also the answer when no library in the list could be loaded.
            return 1;
        }

        /// <summary>
        /// Serials are compared as hex strings without regard to case, so "0A1B" matches "0a1b",
        /// but leading zeros must be the same on both sides.
        /// </summary>
        private static bool HoldsSerial(ISession session, string serial)
        {
            var objAttr = new List<IObjectAttribute>()
            {
                session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
                session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509)
            };
            foreach (var obj in session.FindAllObjects(objAttr))
            {
                // Only the first value returned, the certificate's DER bytes, is parsed.
                var value = session.GetAttributeValue(obj, new List<CKA>() { CKA.CKA_VALUE })[0].GetValueAsByteArray();
                if (new X509Certificate2(value).GetSerialNumberString().ToLower().Equals(serial.ToLower()))
                    return true;
            }
            return false;
        }
    }
}
