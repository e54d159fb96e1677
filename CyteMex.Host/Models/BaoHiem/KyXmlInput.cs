namespace CyteMex.Host.Models.BaoHiem
{
    /// <summary>
    /// Request of QuanovoBHXH/SignXml: the declaration XML in Base64, the element to sign
    /// (TagSign) and the element that receives the signature (TagSignName).
    /// </summary>
    public class KyXmlInput
    {
        public string XmlData { get; set; }
        public string CertSerial { get; set; }
        public string TagSign { get; set; }
        public string TagSignName { get; set; }
        public string SignDate { get; set; }
    }
}
