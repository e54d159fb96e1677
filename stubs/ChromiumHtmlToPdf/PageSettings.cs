// Stand-in for the ChromiumHtmlToPdf library's page settings (no registry serves that library):
// the page size, orientation and margins that ConverterManager hands on to Debian's chromium.
namespace ChromiumHtmlToPdf.Settings
{
    public class PageSettings
    {
        public bool Landscape { get; set; }
        /// <summary>Paper width in inches; A4 by default.</summary>
        public double PaperWidth { get; set; } = 8.27;
        /// <summary>Paper height in inches; A4 by default.</summary>
        public double PaperHeight { get; set; } = 11.69;
        public double MarginTop { get; set; } = 0.4;
        public double MarginBottom { get; set; } = 0.4;
        public double MarginLeft { get; set; } = 0.4;
        public double MarginRight { get; set; } = 0.4;
    }
}
