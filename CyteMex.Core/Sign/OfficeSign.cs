using CyteMex.Core.Common;
using log4net;
using SignLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace CyteMex.Core.Sign
{
    public class OfficeSign
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(OfficeSign).Name);

        private readonly string subjectName;

        private X509Certificate2 cert;

        public OfficeSign()
        {
        }

        /// <summary>
        /// Keeps the subject name and takes the first store certificate found for it, which
        /// SignOfficeLink and SignOfficeFolder sign with.
        /// </summary>
        public OfficeSign(string subjectName)
        {
            this.subjectName = subjectName;
            var cers = DigitalCertificateInfo.GetCertificatesFromStore(subjectName);
            if (cers.Count > 0)
                cert = cers[0];
        }

        /// <summary>
        /// Only the first certificate in cers is ever used, because both the success and the
        /// failure path return inside the loop. On failure the caller gets null and a generic
        /// message, and the exception text goes only to the log.
        /// </summary>
        public string SignOfficeBase64(string fileData, DateTime signdate, ref string message, string serials = "")
        {
            var cers = DigitalCertificateInfo.GetListCert(serials, signdate);
            if (cers.Count > 0)
            {
                foreach (var cer in cers)
                {
                    try
                    {
                        var sign = new OfficeSignature();
                        sign.DigitalSignatureCertificate = cer;
                        var signedContent = sign.ApplyDigitalSignature(Convert.FromBase64String(fileData));
                        var instance = Convert.ToBase64String(signedContent);
                        return instance;
                    }
                    catch (Exception ex)
                    {
                        message = "Lỗi trong quá trình ký. Vui lòng thử lại";
                        _logger.Error("Sign PDF error: " + ex);
                        return null;
                    }
                }
                return null;
            }
            else
            {
                message = "Không tìm thấy chứng thư số. Vui lòng kiểm tra lại";
                return null;
            }
        }

        /// <summary>
        /// Signs through temporary files in the roaming application data folder. Unlike the
        /// overload above, this one rethrows errors and never sets message. The temporary files are
        /// deleted whether or not the signing succeeds.
        /// </summary>
        public string SignOfficeBase64(string fileData, X509Certificate2 x509, ref string message)
        {
            var tmp = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var inputFilePath = tmp + Guid.NewGuid();
            var outPutFilePath = tmp + Guid.NewGuid();
            try
            {
                File.WriteAllBytes(inputFilePath, Convert.FromBase64String(fileData));

                var signo = new OfficeSignature();
                signo.DigitalSignatureCertificate = x509;
                signo.ApplyDigitalSignature(inputFilePath, outPutFilePath);
                var reader = File.ReadAllBytes(outPutFilePath);
                var instance = Convert.ToBase64String(reader);
                return instance;
            }
            catch (Exception ex)
            {
                _logger.Error("Sign Office  Error 2: " + ex);
                throw;
            }
            finally
            {
                File.Delete(inputFilePath);
                File.Delete(outPutFilePath);
            }
        }      

        /// <summary>
        /// Builds the output name from the source name plus the current hour and minute. For
        /// example, report.docx at 14:05 becomes report_1405_signed.docx, placed in savePath when
        /// one is given and beside the source otherwise. Two calls in the same minute produce the
        /// same name. The signed file is written there and its path returned. A null cert returns
        /// null with a message.
        /// </summary>
        public string SignOfficeLink(string linkFileData, string savePath, ref string message)
        {
            if (cert != null)
            {
                try
                {
                    var fileSign = "";
                    if (String.IsNullOrEmpty(savePath))
                    {
                        fileSign = Path.Combine(Path.GetDirectoryName(linkFileData), Path.GetFileNameWithoutExtension(linkFileData) + "_" + DateTime.Now.ToString("HHmm") + "_signed" + Path.GetExtension(linkFileData));
                    }
                    else
                    {
                        var dir = savePath;
                        fileSign = dir + "\\" + Path.GetFileNameWithoutExtension(linkFileData) + "_" + DateTime.Now.ToString("HHmm") + "_signed" + Path.GetExtension(linkFileData);
                    }
                    var signo = new OfficeSignature();
                    signo.DigitalSignatureCertificate = cert;
                    signo.ApplyDigitalSignature(linkFileData, fileSign);
                    return fileSign;
                }
                catch (Exception ex)
                {
                    _logger.Error("Sign Office CyberTax Error: " + ex);
                    throw;
                }
            }
            else
            {
                message = "Không tìm thấy chứng thư số. Vui lòng kiểm tra lại";
                _logger.Error("Sign Office CyberTax: Certificate not found.");
                return null;
            }
        }

        /// <summary>
        /// Signs every matching file in the folder and its subfolders through SignOfficeLink and
        /// returns 0 when it has signed them. Returns 1 when none is found, when cert is null, or
        /// when the folder cannot be read or a file cannot be signed.
        /// </summary>
        public int SignOfficeFolder(string linkFileData, string savePath, ref string message)
        {
            int result = 1;
            if (cert != null)
            {
                try
                {
                    // GetFiles takes a single pattern, so each extension is searched separately
                    // and the results are merged.
                    var extension = "*.docx;*.xlsx;*.pptx";
                    var extensionList = extension.Split(';');
                    ArrayList files = new ArrayList();
                    DirectoryInfo ListOfFiles = new DirectoryInfo(linkFileData);
                    foreach (string fileExt in extensionList)
                    {
                        files.AddRange(ListOfFiles.GetFiles(fileExt, SearchOption.AllDirectories));
                    }

                    FileInfo[] arrFileInfo = (FileInfo[])files.ToArray(typeof(FileInfo));
                    if (arrFileInfo.Count() > 0)
                    {
                        foreach (FileInfo file in arrFileInfo)
                            SignOfficeLink(file.FullName, savePath, ref message);
                        result = 0;
                    }
                    else
                    {
                        message = "Không tìm thấy file Xml trong thư mục";
                    }
                    return result;
                }
                catch (Exception ex)
                {
                    _logger.Error("Sign Office Folder CyberTax Error: " + ex);
                    return result;
                }
            }
            else
            {
                message = "Không tìm thấy chứng thư số. Vui lòng kiểm tra lại";
                _logger.Error("Sign Office Folder CyberTax: Certificate not found.");
                return result;
            }
        }
    }
}
