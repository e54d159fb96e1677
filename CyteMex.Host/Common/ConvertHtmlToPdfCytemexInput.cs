using System.Collections.Generic;

namespace CyteMex.Host.Common
{
    /// <summary>
    /// Request and answer of HoaDon/HtmlToPdfV2: each Base64 XML of lstxml goes through the Base64
    /// XSLT, and filedata returns the merged PDF in Base64.
    /// </summary>
    public class ConvertHtmlToPdfCytemexInput
    {
        public string xslt { get; set; }
        public List<string> lstxml { get; set; }
        public List<string> lsthtml { get; set; }
        public ConvertHtmlToPdfInput convertHtmlToPdfInput { get; set; }
        public string filedata { get; set; }
    }

    /// <summary>
    /// One page to print: its HTML, orientation ("Portrait" or "Landscape"), paper size (A3, A4,
    /// A5, Letter) and margins in millimetres.
    /// </summary>
    public class ConvertHtmlToPdfInput
    {
        public string html { get; set; }
        public string orientation { get; set; }
        public string paperSize { get; set; }
        public double marginTop { get; set; }
        public double marginBottom { get; set; }
        public double marginLeft { get; set; }
        public double marginRight { get; set; }
    }
}
