using CyteMex.Core.Common;
using CyteMex.Core.Sign;
using CyteMex.Host.Common;
using System;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace CyteMex.Host.Services
{
    public class SignService
    {
        /// <summary>
        /// Signs the Base64 invoice XML for the standard (32, 68, 78, 92) and returns it in Base64:
        /// with the user's store certificate when one with its private key passes for the date, else
        /// on the USB token after the PIN dialog.
        /// </summary>
        public string KyHoaDon(string certSerial, DateTime signDate, string xmlData, int typeSign, int standard, string nodeToSign, string signNode)
        {
            string message = "";
            XmlSign xmlSign = new XmlSign();
            X509Certificate2 cert = DigitalCertificateInfo.GetFirstCert(certSerial, signDate);
            if (cert != null && cert.HasPrivateKey)
                return xmlSign.SignXml(cert, xmlData, typeSign, signDate, standard, ref message, nodeToSign, signNode);

            SignedSession session = SignedSession.getSession(certSerial, signDate);
            if (session == null || session.Session == null)
                throw new SignException(("Không tìm thấy chứng thư số hợp lệ " + certSerial + ". " + session?.Message).Trim());
            if (session.Login() == SignedSession.Resp.Canceled)
                throw new SignException("Đã hủy nhập mã PIN, hóa đơn chưa được ký.");
            return xmlSign.SignPKCS(xmlData, typeSign, session, standard, nodeToSign, signNode, signDate);
        }

        /// <summary>
        /// Signs a Base64 social-insurance declaration with the store certificate: an enveloped
        /// signature with the Id signatureId over the element tagSign (by its Id, else the whole
        /// document), placed into the element tagSignName, made under the root when missing.
        /// </summary>
        public string KyXMLToKhaiBH(string xmlData, string certSerial, DateTime signDate, string tagSign, string tagSignName, string signatureId)
        {
            X509Certificate2 cert = DigitalCertificateInfo.GetFirstCert(certSerial, signDate);
            if (cert == null)
                throw new SignException("Không tìm thấy chứng thư số hợp lệ " + certSerial);

            XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String(xmlData)));
            XmlElement signedElement = doc.GetElementsByTagName(tagSign).Item(0) as XmlElement;
            string id = signedElement == null ? "" : signedElement.GetAttribute("Id");
            XmlNode signatureNode = doc.GetElementsByTagName(tagSignName).Item(0);
            if (signatureNode == null)
                signatureNode = doc.DocumentElement.AppendChild(doc.CreateElement(tagSignName));

            SignedXml signedXml = new SignedXml(doc) { SigningKey = cert.PrivateKey };
            signedXml.Signature.Id = signatureId;
            Reference reference = new Reference(string.IsNullOrEmpty(id) ? "" : "#" + id);
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signedXml.AddReference(reference);
            KeyInfo keyInfo = new KeyInfo();
            keyInfo.AddClause(new KeyInfoX509Data(cert));
            signedXml.KeyInfo = keyInfo;
            signedXml.ComputeSignature();

            signatureNode.AppendChild(doc.ImportNode(signedXml.GetXml(), true));
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(doc.OuterXml));
        }

        /// <summary>
        /// "True" when the invoice's last signature verifies against its certificate, else "False".
        /// </summary>
        public string XacThucKyHoaDonCSP(string xmlData)
        {
            return new XmlSign().XacThucXML(xmlData);
        }
    }
}
