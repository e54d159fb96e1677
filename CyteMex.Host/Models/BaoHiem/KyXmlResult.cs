/*
 * Answer of one insurance-declaration signing: the XML, its status and a message.
 */
using CyteMex.Host.Common;

namespace CyteMex.Host.Models.BaoHiem
{
    public class KyXmlResult
    {
        public string XmlData { get; set; }
        public FileStatus Status { get; set; }
        public string Message { get; set; }
    }
}
