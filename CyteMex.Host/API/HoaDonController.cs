/*
 * Exposes Web API actions on the desktop host for invoice work. It lets a caller pick a
 * certificate through a modal Windows Forms dialog, sign invoice XML and PDF data, verify XML
 * signatures, restart the application, and turn XML into HTML through an XSLT and then into PDF.
 * SignXml and SignPdf fill in Status and message fields on the request object they receive and
 * return that same object, so signing failures come back as data rather than as HTTP errors.
 * SignMultiXml reuses SignXml for each item. HtmlToPdfV2 shares a static counter of running
 * conversions across all requests and renders through the shared ConverterManager instance.
 */
using CyteMex.Host.Common;
using CyteMex.Host.Forms;
using System;
using System.Web.Http;
using log4net;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Globalization;
using ChromiumHtmlToPdf.Service;
using CertificateInfo = CyteMex.Host.Common.CertificateInfo;
using ChromiumHtmlToPdf.Settings;
using System.IO;
using System.Threading;
using CyteMex.Core.Common;
using System.Security.Cryptography.X509Certificates;
using CyteMex.Core.Sign;
using CyteMex.Host.Services;
using CyteMex.Host.Helpers;

namespace CyteMex.Host.API
{
    public class HoaDonController : ApiController
    {
        /// <summary>
        /// Khởi tạo các thông số của HttpRequest
        /// </summary>
        /// <param name="controllerContext"></param>
        protected override void Initialize(System.Web.Http.Controllers.HttpControllerContext controllerContext)
        {
            base.Initialize(controllerContext);
        }

        /// <summary>
        /// Xuất thông tin chứng thư số
        /// </summary>
        /// <param name="mst">Mã số thuế khách hàng</param>
        /// <returns>Thông tin chứng thư số</returns>
        [HttpPost]
        [AcceptVerbs("GET", "POST")]
        public CertificateInfo GetCert(string Mst)
        {
            // Starts with an empty CertificateInfo so that a cancelled dialog returns an empty
            // object rather than null.
            CertificateInfo cert = new CertificateInfo();

            // The dialog receives Mst and is shown modally, so the HTTP request blocks until the
            // user closes it.
            using (var frmSelectCert = new frm_SelectCertMetro(Mst))
            {
                frmSelectCert.Cert = new CertificateInfo();

                // Only an OK result copies the chosen certificate; every other result keeps the
                // empty object.
                if (frmSelectCert.ShowDialog() == DialogResult.OK)
                {
                    cert = frmSelectCert.Cert;
                }
            }

            return cert;
        }

        /// <summary>
        /// Xuất thông tin chứng thư số
        /// </summary>
        /// <returns>Thông tin chứng thư số</returns>
        [HttpPost]
        [AcceptVerbs("GET", "POST")]
        public CertificateInfo GetCertAll()
        {
            // Opens the same dialog as GetCert, but with an empty string in place of a customer
            // tax code.
            string Mst = string.Empty;
            CertificateInfo cert = new CertificateInfo();

            using (var frmSelectCert = new frm_SelectCertMetro(Mst))
            {
                frmSelectCert.Cert = new CertificateInfo();

                if (frmSelectCert.ShowDialog() == DialogResult.OK)
                {
                    cert = frmSelectCert.Cert;
                }
            }

            return cert;
        }

        /// <summary>
        /// Ký XML
        /// </summary>
        /// <param name="signinfo">Thông tin ký XML</param>
        /// <returns>XML đã ký</returns>
        [HttpPost]
        [AcceptVerbs("GET", "POST")]
        public XmlSignInfo_Bill SignXml([FromBody]XmlSignInfo_Bill signinfo)
        {
            // Resets the output fields first, because this same object is returned as the response
            // and may arrive with stale values.
            signinfo.Message = "";
            signinfo.Status = FileStatus.New;

            // ParseExact tries these patterns with the invariant culture; a date-only value such
            // as dd/MM/yyyy parses to midnight of that day.
            string[] formats = { "dd-MM-yyyy HH:mm:ss", "dd/MM/yyyy HH:mm:ss", "dd-MM-yyyy",
                        "dd/MM/yyyy","yyyy-MM-ddTHH:mm:ss"};
            DateTime dt;
            // A null SignDate signs with the current local time. An empty or unparsable SignDate
            // makes ParseExact throw, which is logged and also falls back to now, so a bad date
            // never rejects the request.
            if (signinfo.SignDate != null)
            {
                try
                {
                    dt = DateTime.ParseExact(signinfo.SignDate,
                                         formats,
                                         CultureInfo.InvariantCulture, DateTimeStyles.None);
                }
                catch (Exception ex)
                {
                    _logger.Error("Ngay ky khong hop le. " + ex.Message + ex.StackTrace);
                    dt = DateTime.Now;
                }
            }
            else
            {
                dt = DateTime.Now;
            }

            // Allows five minutes of clock skew. A date more than five minutes ahead of the host
            // clock rejects the request and clears XmlData.
            if (dt > DateTime.Now.AddMinutes(5))
            {
                signinfo.Status = FileStatus.Error;
                signinfo.Message = "Thời gian ký không được phép lớn hơn ngày hiện tại.";
                signinfo.XmlData = null;
                _logger.Error(signinfo + " ErrorDetail: " + signinfo.Message);
                return signinfo;
            }

            try
            {
                SignService signser = new SignService();

                // The signer's result replaces XmlData; a null or zero-length result counts as a
                // failed signature.
                signinfo.XmlData = signser.KyHoaDon(signinfo.CertSerial, dt, signinfo.XmlData,
                                                    signinfo.TypeID, signinfo.Standard, signinfo.NodeToSign_Name, signinfo.SignNode_Name);
                if (signinfo.XmlData != null && signinfo.XmlData.Length > 0)
                {
                    signinfo.Message = "Ký số thành công";
                    signinfo.Status = FileStatus.Signed;
                    // A second signature is applied to the output of the first, but only when
                    // NodeToSign_Name2nd is not blank. If that second call fails, XmlData holds
                    // its empty result and the status becomes Error.
                    if (!string.IsNullOrWhiteSpace(signinfo.NodeToSign_Name2nd))
                    {
                        signinfo.XmlData = signser.KyHoaDon(signinfo.CertSerial, dt, signinfo.XmlData,
                                        signinfo.TypeID, signinfo.Standard, signinfo.NodeToSign_Name2nd, signinfo.SignNode_Name2nd);
                        if (signinfo.XmlData != null && signinfo.XmlData.Length > 0)
                        {
                            signinfo.Message = "Ký số thành công";
                            signinfo.Status = FileStatus.Signed;
                        }
                        else
                        {
                            signinfo.Status = FileStatus.Error;
                            signinfo.Message = "Lỗi trong quá trình ký. Vui lòng thử lại";
                        }
                    }
                }
                else
                {
                    signinfo.Status = FileStatus.Error;
                    signinfo.Message = "Lỗi trong quá trình ký. Vui lòng thử lại";
                }
            }
            catch (SignException ex)
            {
                // A SignException's own message is passed back to the caller. Any other exception
                // returns a generic message and logs the stack trace.
                signinfo.Status = FileStatus.Error;
                signinfo.Message = ex.Message;
                signinfo.XmlData = null;
                _logger.Error(signinfo + " ErrorDetail: " + signinfo.Message);
            }
            catch (Exception ex)
            {
                signinfo.Status = FileStatus.Error;
                signinfo.Message = "Có lỗi trong quá trình ký";
                signinfo.XmlData = null;
                _logger.Error(signinfo + " ErrorDetail: " + signinfo.Message);
                _logger.Error(ex.StackTrace);
            }
            return signinfo;
        }

        /// <summary>
        /// Ký nhiều XML
        /// </summary>
        /// <param name="signmultiinfo">Thông tin ký nhiều XML</param>
        /// <returns>XML đã ký</returns>
        [HttpPost]
        [AcceptVerbs("GET", "POST")]
        public LstXmlSignInfo_Bill SignMultiXml([FromBody]LstXmlSignInfo_Bill signmultiinfo)
        {
            // Signs each item separately, in input order. A failing item does not stop the rest,
            // since SignXml reports its signing errors in the item itself. A null list makes the
            // foreach throw.
            var result = new LstXmlSignInfo_Bill();
            result.lstXmlSignInfo_Bill = new List<XmlSignInfo_Bill>();
            foreach (var signinfo in signmultiinfo.lstXmlSignInfo_Bill)
            {
                var resultOfSign = SignXml(signinfo);
                result.lstXmlSignInfo_Bill.Add(resultOfSign);
            }
            return result;
        }

        /// <summary>
        /// Ký PDF
        /// </summary>
        /// <param name="signinfo">Thông tin ký</param>
        /// <returns>Dữ liệu PDF đã ký</returns>
        [HttpPost]
        [AcceptVerbs("GET", "POST")]
        public PdfSignInfo_Bill SignPdf([FromBody]PdfSignInfo_Bill signinfo)
        {
            // Declared outside the try so that the catch can log which certificate subject was in
            // use.
            string subject = "";
            try
            {
                string status = "";
                if (!string.IsNullOrWhiteSpace(signinfo.FileData))
                {
                    // ngayky defaults to now and is used only to look up certificates. Only the
                    // exact "dd-MM-yyyy HH:mm:ss" pattern, read with the current culture, replaces
                    // it, and parse errors are swallowed. The raw SignDate string still goes to
                    // the template and the signer.
                    DateTime ngayky = DateTime.Now;
                    try
                    {
                        ngayky = DateTime.ParseExact(signinfo.SignDate, "dd-MM-yyyy HH:mm:ss", null);
                    }
                    catch { }
                    // Every certificate that GetListCert returns for the serial and date is tried
                    // in turn, until one produces signed data.
                    List<X509Certificate2> certX509Cert = DigitalCertificateInfo.GetListCert(signinfo.CertSerial, ngayky);
                    if (certX509Cert.Count > 0)
                    {
                        if (certX509Cert[0].Subject != null)
                            subject = certX509Cert[0].Subject;
                        foreach (var cert in certX509Cert)
                        {
                            PdfSignTemplate template = new PdfSignTemplate();
                            string textsig = template.GetTextSignature(cert, signinfo.SignDate);
                            string tsa = template.GetTSAConfig();
                            var temp = template.GetTemplate();

                            // The appearance mode stays 0 unless the template has a Name and its
                            // AppearanceMode is "1" or "2".
                            int appearanceMode = 0;
                            if (temp.Name != null)
                            {
                                if (temp.AppearanceMode == "1")
                                    appearanceMode = 1;
                                if (temp.AppearanceMode == "2")
                                    appearanceMode = 2;
                            }
                            PdfSign pdfSign = new PdfSign();
                            // Status is reset before each attempt. Success breaks out of the loop,
                            // so later certificates are never tried. A failure stores the signer's
                            // ref status text, which the next attempt overwrites.
                            signinfo.Status = FileStatus.New;
                            signinfo.FileDataSigned = pdfSign.SignPdfBase64(signinfo.FileData, cert, textsig, signinfo.FieldName, signinfo.SignDate, temp.Base64Images, appearanceMode, tsa
                                                    , signinfo.Page
                                                    , signinfo.PX
                                                    , signinfo.PY
                                                    , signinfo.PW
                                                    , signinfo.PH, ref status);
                            if (!string.IsNullOrEmpty(signinfo.FileDataSigned))
                            {
                                signinfo.Status = FileStatus.Signed;
                                signinfo.ErrorDetail = "";
                                _logger.Error(signinfo + " ErrorDetail: " + status);
                                break;
                            }
                            else
                            {
                                signinfo.Status = FileStatus.Error;
                                signinfo.ErrorDetail = status;
                            }

                        }
                        // If every certificate failed, FileData is cleared so the unsigned input
                        // is not echoed back.
                        if (signinfo.Status == FileStatus.Error)
                            signinfo.FileData = "";
                    }
                    else
                    {
                        // No matching certificate was found for the serial, so the request fails
                        // without trying to sign.
                        _logger.Error("Vui long kiem tra token, không tìm thấy serial " + signinfo.CertSerial);
                        signinfo.Status = FileStatus.Error;
                        signinfo.FileData = "";
                        signinfo.ErrorDetail = "Vui long kiem tra token, không tìm thấy serial " + signinfo.CertSerial;
                    }

                }
                else
                {
                    signinfo.Status = FileStatus.Error;
                    signinfo.FileData = "";
                    signinfo.ErrorDetail = "Không có dữ liệu ký.";
                }
            }
            catch (Exception ex)
            {
                _logger.Error(subject + " " + ex.ToString());
                signinfo.Status = FileStatus.Error;
                signinfo.FileData = "";
                signinfo.ErrorDetail = "Lỗi trong quá trình ký. Vui lòng thử lại";
            }
            return signinfo;
        }

        /// <summary>
        /// xac thuc chu ky
        /// </summary>
        /// <param name="signinfo"></param>
        /// <returns></returns>
        [HttpPost]
        [AcceptVerbs("GET", "POST")]
        public XmlSignInfo_Bill XacThucChuKy([FromBody]XmlSignInfo_Bill signinfo)
        {
            // Replaces XmlData with the result of XacThucKyHoaDonCSP and sets no status. No
            // exception is caught here, so errors go to the Web API pipeline.
            SignService signser = new SignService();

            signinfo.XmlData = signser.XacThucKyHoaDonCSP(signinfo.XmlData);
            return signinfo;
        }

        /// <summary>
        /// Logs, then restarts the whole host process through Application.Restart; an exception
        /// from the restart is only logged.
        /// </summary>
        [HttpPost]
        [AcceptVerbs("GET", "POST")]
        public void UpdateQuanovoSign()
        {
            try
            {
                _logger.Error("UpdateQuanovoSign restart: ");
                Application.Restart();
            }
            catch (Exception ex)
            {
                _logger.Error("UpdateQuanovoSign: " + ex.Message);
            }
        }

        /// <summary>
        /// Counts HtmlToPdfV2 calls that are running at once. It is static, so all requests share
        /// it, and it changes only through Interlocked.
        /// </summary>
        private static int count = 0; // khai báo biến đếm số lần nhân sự kiện

        /// <summary>
        /// logger
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger(typeof(HoaDonController).Name);

        [HttpPost]
        public ConvertHtmlToPdfCytemexInput HtmlToPdfV2(ConvertHtmlToPdfCytemexInput input)
        {
            ConvertHtmlPdfService convert = new ConvertHtmlPdfService();
            try
            {
                // First phase: decodes the base64 XSLT and each base64 XML, then transforms each
                // one to HTML in order. On success the inputs are set to null to shrink the
                // response. Any failure empties lsthtml, so no pages are rendered.
                input.lsthtml = new List<string>();
                byte[] bytes = Convert.FromBase64String(input.xslt);
                foreach (string xmlData in input.lstxml)
                {
                    byte[] datas = Convert.FromBase64String(xmlData);
                    string html = convert.XemHoaDonHtml(datas, bytes);
                    input.lsthtml.Add(html);
                }

                input.lstxml = null;
                input.xslt = null;
            }
            catch (Exception ex)
            {
                input.lsthtml = new List<string>();
                _logger.Error("HtmlToPdf - get html : " + ex.Message);
            }

            try
            {
                // Logs once more than two calls are running. When the counter read exceeds five,
                // the process exits with code 0; for example, a sixth concurrent call ends the
                // host.
                if (Interlocked.Increment(ref count) > 2)
                    _logger.Error("Thread HtmlToPdf: " + count.ToString());
                if (count > 5)
                {
                    _logger.Error("Exit Environment HtmlToPdf: " + count.ToString());
                    Environment.Exit(0);
                }

                List<byte[]> files = new List<byte[]>();
                int intError = 0;
                for (int i = 0; i < input.lsthtml.Count; i++)
                {
                    try
                    {
                        // Each page's HTML is written into the shared convertHtmlToPdfInput before
                        // the options are built from it, so the pages share every other setting.
                        input.convertHtmlToPdfInput.html = input.lsthtml[i];

                        Options options = ConvertHtml.GetOptions(input.convertHtmlToPdfInput);
                        PageSettings settings = ConvertHtml.GetPageSettings(options);

                        byte[] bytes;
                        using (MemoryStream ms = new MemoryStream())
                        {
                            ConverterManager.Instance.ConvertToPdf(input.convertHtmlToPdfInput.html, ms, settings);
                            bytes = ms.ToArray();
                        }
                        files.Add(bytes);
                    }
                    catch (Exception ex)
                    {
                        // A failed page refreshes the converter instance and is skipped. A second
                        // failure rethrows to the outer catch and leaves filedata unset. For
                        // example, if one page of three fails, only two PDFs are merged.
                        ConverterManager.RefreshInstance();
                        intError++;
                        _logger.Error("HtmlToPdf - get child pdf : " + ex.Message);
                        if(intError>1)
                             throw;
                    }
                }
                // A single PDF is returned as it is. Any other count, including zero, goes to
                // TaiHoaDonPdfPhanTrang to be combined.
                if (files.Count == 1)
                    input.filedata = Convert.ToBase64String(files[0]);
                else
                {
                    byte[] onePage = convert.TaiHoaDonPdfPhanTrang(files);
                    input.filedata = Convert.ToBase64String(onePage);
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged, and the input is returned with whatever filedata was set
                // before the failure.
                _logger.Error("HtmlToPdf - get pdf : " + ex.Message);
            }
            finally
            {
                Interlocked.Decrement(ref count);
            }
            return input;

        }
    }
}
