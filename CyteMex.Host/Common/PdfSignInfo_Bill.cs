namespace CyteMex.Host.Common
{
    /// <summary>
    /// Request and answer of HoaDon/SignPdf: FileData is the PDF in Base64, the stamp goes on Page
    /// in the box PX, PY, PW, PH (points), and FileDataSigned carries the signed PDF.
    /// </summary>
    public class PdfSignInfo_Bill
    {
        public string FileData { get; set; }
        public string CertSerial { get; set; }
        public string SignDate { get; set; }
        public string FieldName { get; set; }
        public int Page { get; set; }
        public int PX { get; set; }
        public int PY { get; set; }
        public int PW { get; set; }
        public int PH { get; set; }
        public FileStatus Status { get; set; }
        public string FileDataSigned { get; set; }
        public string ErrorDetail { get; set; }
    }
}
