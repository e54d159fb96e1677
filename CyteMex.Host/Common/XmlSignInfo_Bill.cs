using System.Collections.Generic;

namespace CyteMex.Host.Common
{
    /// <summary>
    /// Request and answer of HoaDon/SignXml: XmlData is the invoice XML in Base64, signed on return.
    /// </summary>
    public class XmlSignInfo_Bill
    {
        public string CertSerial { get; set; }
        public string SignDate { get; set; }
        public string XmlData { get; set; }
        /// <summary>1 seller, 2 buyer.</summary>
        public int TypeID { get; set; }
        /// <summary>The circular the invoice follows: 32, 68, 78 or 92.</summary>
        public int Standard { get; set; }
        public string NodeToSign_Name { get; set; }
        public string SignNode_Name { get; set; }
        public string NodeToSign_Name2nd { get; set; }
        public string SignNode_Name2nd { get; set; }
        public FileStatus Status { get; set; }
        public string Message { get; set; }
    }

    public class LstXmlSignInfo_Bill
    {
        public List<XmlSignInfo_Bill> lstXmlSignInfo_Bill { get; set; }
    }
}
