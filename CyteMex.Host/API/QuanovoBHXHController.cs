/*
 * Signs an XML document from a KyXmlInput with the certificate chosen by serial and returns the
 * outcome in a new KyXmlResult. Date parsing and the five-minute future limit follow
 * HoaDonController.SignXml, and signing errors come back in Status and Message rather than as HTTP
 * errors.
 */
using CyteMex.Host.Common;
using CyteMex.Host.Forms;
using CyteMex.Host.Models.BaoHiem;
using CyteMex.Host.Services;
using log4net;
using System;
using System.Windows.Forms;
using System.Web.Http;
using System.Globalization;

namespace CyteMex.Host.API
{
    public class QuanovoBHXHController : ApiController
    {
        /// <summary>
        /// logger
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger(typeof(QuanovoBHXHController).Name);
        [HttpPost]
        [AcceptVerbs("GET", "POST")]
        public KyXmlResult SignXml([FromBody]KyXmlInput input)
        {
            KyXmlResult output = new KyXmlResult();
        
            // Unlike the invoice version, there is no "yyyy-MM-ddTHH:mm:ss" pattern, so such a
            // value falls back to the current time.
            string[] formats = 
            { 
                "dd-MM-yyyy HH:mm:ss", "dd/MM/yyyy HH:mm:ss", "dd-MM-yyyy",
                "dd/MM/yyyy"
            };
            DateTime dt;
            if (input.SignDate != null)
            {
                try
                {
                    dt = DateTime.ParseExact(input.SignDate,
                                         formats,
                                         System.Globalization.CultureInfo.InvariantCulture,
                                         System.Globalization.DateTimeStyles.None);
                }
                catch (Exception ex)
                {
                    _logger.Error("Ngày kí không hợp lệ. " + ex.Message + ex.StackTrace);
                    dt = DateTime.Now;
                }
            }
            else
            {
                dt = DateTime.Now;
            }

            // Rejects a signing date more than five minutes ahead of the host clock, before any
            // certificate is used.
            if (dt > DateTime.Now.AddMinutes(5))
            {
                output.Status = FileStatus.Error;
                output.Message = "Thời gian ký không được phép lớn hơn ngày hiện tại.";
                output.XmlData = null;
                _logger.Error(output + " ErrorDetail: " + output.Message);
                return output;
            }

            try
            {
                SignService signser = new SignService();

                // The tag and tag name come from the caller, and the signature id is always
                // "sigid". A null or empty result is treated as failure.
                output.XmlData = signser.KyXMLToKhaiBH(input.XmlData,input.CertSerial, dt, input.TagSign,input.TagSignName, "sigid");
                if (output.XmlData != null && output.XmlData.Length > 0)
                {
                    output.Message = "Ký số thành công";
                    output.Status = FileStatus.Signed;
                }
                else
                {
                    output.Status = FileStatus.Error;
                    output.Message = "Lỗi trong quá trình ký. Vui lòng thử lại";
                }
            }
            catch (SignException ex)
            {
                // XmlData is not cleared here: the assignment above never completed, so it stays
                // as the new KyXmlResult left it. The whole exception is logged.
                _logger.Error(ex);
                output.Status = FileStatus.Error;
                output.Message = ex.Message;

            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                output.Status = FileStatus.Error;
                output.Message = "Lỗi trong quá trình ký. Vui lòng thử lại";
            }
            return output;
        }
    }
}
