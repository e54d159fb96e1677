/*
 * Runs the token signing paths. The host asks for the PIN through frm_Password, and the tests
 * answer that dialog from a background task. LogOut ends any logged-in session first, so each test
 * meets a PIN prompt. SignWithPin posts a sign request while answering one or two prompts. Other
 * tests cover a certificate whose key is not on the token, a cancelled dialog, PDF signing with
 * the token's key, and the Reset endpoint's return codes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using CyteMex.Core.Common;
using CyteMex.Core.Sign;
using CyteMex.Host.Common;
using CyteMex.Host.Forms;
using iTextSharp.text.pdf;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Xunit;

namespace CyteMex.Tests
{
    /// <summary>The USB token's jobs, on the SoftHSM2 stand-in: the user answers the PIN dialog.</summary>
    public class TokenTests
    {
        /// <summary>The program keeps the token's session logged in; the user pulls and plugs the token back.</summary>
        private static void LogOut()
        {
            // CKR_USER_NOT_LOGGED_IN means there is nothing to end, so it is swallowed; any other
            // PKCS#11 error fails the test.
            try
            {
                SignedSession.getSession(Api.TokenSerial, DateTime.Now).Session.Logout();
            }
            catch (Pkcs11Exception ex) when (ex.RV == CKR.CKR_USER_NOT_LOGGED_IN)
            {
            }
        }

        private static XmlSignInfo_Bill SignWithPin(XmlSignInfo_Bill request, params string[] pins)
        {
            LogOut();
            // The answering task is started before the POST, which blocks until the dialogs close.
            // The second prompt, with its retry message, is only awaited when a second PIN is
            // given.
            Task answered = Task.Run(() =>
            {
                Dialogs.EnterPin(pins[0]).Wait();
                if (pins.Length > 1)
                    Dialogs.EnterPin(pins[1], "Mã PIN không đúng, vui lòng nhập lại").Wait();
            });
            var result = Api.Post<XmlSignInfo_Bill>("HoaDon/SignXml", request);
            // Waiting after the response brings out any failure from the answering task, such as a
            // dialog that never opened.
            answered.Wait();
            return result;
        }

        [Theory]
        [InlineData(32, "/HDon/ds:Signature[@Id='seller']")]
        [InlineData(68, "/HDon/DSCKS/NBan/ds:Signature[@Id='seller']")]
        [InlineData(78, "/HDon/DSCKS/NBan/ds:Signature[@Id='proid']")]
        [InlineData(92, "/HDon/DSCKS/NBan/ds:Signature")]
        public void SignXmlWithTheTokenSignsWhereTheStoreCertificateDoes(int standard, string place)
        {
            var request = HoaDonTests.Request(Api.TokenSerial, standard);
            // The invoice has "SignData" replaced by "HD1" before it is encoded.
            request.XmlData = Api.Base64(Api.Invoice.Replace("SignData", "HD1"));
            var result = SignWithPin(request, Api.TokenPin);

            Assert.Equal(FileStatus.Signed, result.Status);
            Assert.Single(HoaDonTests.Signatures(result.XmlData, place));
            Assert.Equal("True", HoaDonTests.Verify(result.XmlData));
        }

        [Fact]
        public void SignPkcsRefusesACertificateWhoseKeyIsNotOnTheToken()
        {
            // The token holds a second certificate, the expired one, without its key.
            var factories = new Pkcs11InteropFactories();
            // The library is loaded by its file name. The first slot with a token present is used.
            var library = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, "etpkcs11.dll", AppType.MultiThreaded);
            using (ISession session = library.GetSlotList(SlotsType.WithTokenPresent)[0].OpenSession(SessionType.ReadWrite))
            {
                try
                {
                    // Login state in PKCS#11 is shared by all sessions of an application, so
                    // "already logged in" is accepted.
                    session.Login(CKU.CKU_USER, Api.TokenPin);
                }
                catch (Pkcs11Exception ex) when (ex.RV == CKR.CKR_USER_ALREADY_LOGGED_IN)
                {
                }
                var attribute = session.Factories.ObjectAttributeFactory;
                var expired = new X509Certificate2(Path.Combine(Api.Certs, "expired.crt"));
                // Adds a certificate object built from the expired certificate's subject and DER
                // bytes, with no matching private key.
                session.CreateObject(new List<IObjectAttribute>
                {
                    attribute.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE), attribute.Create(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509), attribute.Create(CKA.CKA_LABEL, "expired"),
                    attribute.Create(CKA.CKA_SUBJECT, expired.SubjectName.RawData), attribute.Create(CKA.CKA_VALUE, expired.RawData)
                });
                DateTime signDate = DateTime.Now.AddDays(-500);
                // The lookup by serial at a date 500 days back must find that certificate, yet
                // signing with it must throw because the key is missing.
                var signed = SignedSession.getSession(Api.ExpiredSerial, signDate);

                Assert.Equal(Api.ExpiredSerial, signed.Certificate.GetSerialNumberString());
                Assert.ThrowsAny<Exception>(() => new XmlSign().SignPKCS(Api.Base64(Api.Invoice), 1, signed, 92, null, null, signDate));
            }
        }

        [Fact]
        public void AWrongPinIsAskedForAgain()
        {
            // The first PIN is wrong. The host shows the retry message, and the second, correct
            // PIN lets the signing finish.
            var result = SignWithPin(HoaDonTests.Request(Api.TokenSerial, 92), "000000", Api.TokenPin);

            Assert.Equal(FileStatus.Signed, result.Status);
        }

        [Fact]
        public void ACancelledPinDialogEndsWithItsMessage()
        {
            LogOut();
            // With no which filter, the first visible PIN dialog is cancelled, whatever its
            // message.
            var answered = Dialogs.Answer<frm_Password>(form => Dialogs.Click(form, "btnCancel"));
            var result = Api.Post<XmlSignInfo_Bill>("HoaDon/SignXml", HoaDonTests.Request(Api.TokenSerial, 92));
            answered.Wait();

            Assert.Equal(FileStatus.Error, result.Status);
            Assert.Equal("Đã hủy nhập mã PIN, hóa đơn chưa được ký.", result.Message);
        }

        [Fact]
        public void SignPdf2SignsWithTheTokensKey()
        {
            LogOut();
            var answered = Dialogs.EnterPin(Api.TokenPin);
            string message = "";
            string signed = new PdfSigner().SignPdf2(Convert.ToBase64String(PdfTests.Pdf(1)), DateTime.Now, ref message, Api.TokenSerial);
            answered.Wait();

            var pkcs7 = PdfTests.Signature(Convert.FromBase64String(signed), out AcroFields fields);
            Assert.Equal(Api.TokenSerial, pkcs7.SigningCertificate.SerialNumber.ToString(16).ToUpper());
            // After SignPdf2, Login on the session for the token serial is expected to return Ok.
            Assert.Equal(SignedSession.Resp.Ok, SignedSession.getSession(Api.TokenSerial, DateTime.Now).Login());
        }

        private static string Reset(string pin, string newPin, string serial)
        {
            // Returns the endpoint's raw body, which is a status code as text.
            return Api.Client.GetStringAsync("Info/Reset?pin=" + pin + "&newpin=" + newPin + "&serial=" + serial).Result;
        }

        [Fact]
        public void ResetChangesTheTokensPin()
        {
            // The test expects "160" for a wrong old PIN, "1" for an unknown serial and "0" for
            // success. After success, the new PIN must work for signing.
            Assert.Equal("160", Reset("000000", "654321", Api.TokenSerial));
            Assert.Equal("1", Reset(Api.TokenPin, "654321", "0BADC0DE"));
            Assert.Equal("0", Reset(Api.TokenPin, "654321", Api.TokenSerial));
            try
            {
                Assert.Equal(FileStatus.Signed, SignWithPin(HoaDonTests.Request(Api.TokenSerial, 92), "654321").Status);
            }
            finally
            {
                // The finally block restores the original PIN, even if signing failed, so later
                // tests can still use Api.TokenPin.
                Assert.Equal("0", Reset("654321", Api.TokenPin, Api.TokenSerial));
            }
        }
    }
}
