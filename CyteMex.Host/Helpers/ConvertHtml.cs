/*
 * Turns a page request into settings for the HTML-to-PDF converter. GetOptions copies the request
 * into Options; only "Landscape", in any letter case, turns the page, and anything else, null
 * included, stays portrait. GetPageSettings converts the millimetre margins to inches and picks
 * the paper size in inches.
 */
using ChromiumHtmlToPdf.Settings;
using CyteMex.Host.Common;

namespace CyteMex.Host.Helpers
{
    /// <summary>
    /// The page of a conversion: paper size, orientation and margins in millimetres.
    /// </summary>
    public class Options
    {
        public string PaperSize { get; set; }
        public bool Landscape { get; set; }
        public double MarginTop { get; set; }
        public double MarginBottom { get; set; }
        public double MarginLeft { get; set; }
        public double MarginRight { get; set; }
    }

    public static class ConvertHtml
    {
        /// <summary>
        /// Margins are divided by this: 10 mm gives 10 / 25.4 ≈ 0.394 in.
        /// </summary>
        private const double MillimetresPerInch = 25.4;

        public static Options GetOptions(ConvertHtmlToPdfInput input)
        {
            return new Options
            {
                PaperSize = input.paperSize,
                Landscape = string.Equals(input.orientation, "Landscape", System.StringComparison.OrdinalIgnoreCase),
                MarginTop = input.marginTop,
                MarginBottom = input.marginBottom,
                MarginLeft = input.marginLeft,
                MarginRight = input.marginRight
            };
        }

        /// <summary>
        /// The converter's settings in inches; a paper size it does not know prints on A4.
        /// </summary>
        public static PageSettings GetPageSettings(Options options)
        {
            PageSettings settings = new PageSettings
            {
                Landscape = options.Landscape,
                MarginTop = options.MarginTop / MillimetresPerInch,
                MarginBottom = options.MarginBottom / MillimetresPerInch,
                MarginLeft = options.MarginLeft / MillimetresPerInch,
                MarginRight = options.MarginRight / MillimetresPerInch
            };
            // Matching ignores case and null counts as unknown: "a5" picks A5, while null or "B5"
            // falls to A4.
            switch ((options.PaperSize ?? "").ToUpperInvariant())
            {
                // Width and height are always given in portrait order (A3 is 297 × 420 mm);
                // orientation travels separately in Landscape.
                case "A3":
                    settings.PaperWidth = 11.69;
                    settings.PaperHeight = 16.54;
                    break;
                case "A5":
                    settings.PaperWidth = 5.83;
                    settings.PaperHeight = 8.27;
                    break;
                case "LETTER":
                    settings.PaperWidth = 8.5;
                    settings.PaperHeight = 11;
                    break;
                default:
                    // A4, 210 × 297 mm.
                    settings.PaperWidth = 8.27;
                    settings.PaperHeight = 11.69;
                    break;
            }
            return settings;
        }
    }
}
