/*
 * Two steps of invoice printing. XemHoaDonHtml applies an XSLT to invoice XML to get HTML.
 * TaiHoaDonPdfPhanTrang concatenates already rendered PDFs with iTextSharp's PdfCopy.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Xsl;

namespace CyteMex.Host.Services
{
    public class ConvertHtmlPdfService
    {
        /// <summary>
        /// Turns the invoice XML into HTML with the XSLT.
        /// </summary>
        public string XemHoaDonHtml(byte[] xml, byte[] xslt)
        {
            XslCompiledTransform transform = new XslCompiledTransform();
            // The stylesheet is compiled anew on every call.
            using (XmlReader reader = XmlReader.Create(new MemoryStream(xslt)))
            {
                transform.Load(reader);
            }
            using (XmlReader input = XmlReader.Create(new MemoryStream(xml)))
            using (StringWriter output = new StringWriter())
            {
                // With a null argument list the stylesheet gets no parameters.
                transform.Transform(input, null, output);
                return output.ToString();
            }
        }

        /// <summary>
        /// Joins the PDFs into one, page after page.
        /// </summary>
        public byte[] TaiHoaDonPdfPhanTrang(List<byte[]> pdfs)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                Document document = new Document();
                // PdfCopy imports whole pages, so each page keeps its own size and orientation.
                PdfCopy copy = new PdfCopy(document, ms);
                document.Open();
                foreach (byte[] pdf in pdfs)
                {
                    PdfReader reader = new PdfReader(pdf);
                    // iTextSharp numbers pages from 1, hence 1 to NumberOfPages inclusive.
                    for (int i = 1; i <= reader.NumberOfPages; i++)
                        copy.AddPage(copy.GetImportedPage(reader, i));
                }
                // Closing writes the end of the PDF into the stream, so ToArray must follow it; an
                // empty list leaves a document with no pages, which iTextSharp rejects here.
                document.Close();
                return ms.ToArray();
            }
        }
    }
}
