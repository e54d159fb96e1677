// Stand-in for the ChromiumHtmlToPdf library's converter (no registry serves that library): prints
// the HTML to PDF with Debian's chromium, headless. Its path comes from the ChromiumPath setting.
using System;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using ChromiumHtmlToPdf.Settings;

namespace ChromiumHtmlToPdf.Service
{
    public class ConverterManager
    {
        public static ConverterManager Instance { get; private set; } = new ConverterManager();

        private readonly string chromium = ConfigurationManager.AppSettings["ChromiumPath"] ?? "chromium";

        /// <summary>Drops the current converter and starts with a new one.</summary>
        public static void RefreshInstance()
        {
            Instance = new ConverterManager();
        }

        public void ConvertToPdf(string html, Stream output, PageSettings settings)
        {
            string dir = Path.Combine(Path.GetTempPath(), "htmltopdf-" + Guid.NewGuid());
            Directory.CreateDirectory(dir);
            try
            {
                string input = Path.Combine(dir, "in.html");
                string pdf = Path.Combine(dir, "out.pdf");
                // The page size, orientation and margins reach the printout as a CSS @page rule.
                string page = string.Format(CultureInfo.InvariantCulture,
                    "<style>@page {{ size: {0}in {1}in; margin: {2}in {3}in {4}in {5}in; }}</style>",
                    settings.Landscape ? settings.PaperHeight : settings.PaperWidth,
                    settings.Landscape ? settings.PaperWidth : settings.PaperHeight,
                    settings.MarginTop, settings.MarginRight, settings.MarginBottom, settings.MarginLeft);
                int head = html.IndexOf("<head>", StringComparison.OrdinalIgnoreCase);
                File.WriteAllText(input, head < 0 ? page + html : html.Insert(head + 6, page));
                var start = new ProcessStartInfo(chromium,
                    "--headless --no-sandbox --disable-gpu --no-first-run --disable-background-networking --disable-component-update --disable-sync" +
                    " --user-data-dir=\"" + Path.Combine(dir, "profile") + "\" --no-pdf-header-footer --print-to-pdf=\"" + pdf + "\" \"file://" + input + "\"")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                using (var process = Process.Start(start))
                {
                    process.StandardOutput.ReadToEndAsync();
                    string error = process.StandardError.ReadToEnd();
                    if (!process.WaitForExit(120000))
                    {
                        process.Kill();
                        throw new TimeoutException("chromium did not finish printing");
                    }
                    if (!File.Exists(pdf))
                        throw new InvalidOperationException("chromium printed no PDF: " + error);
                }
                byte[] bytes = File.ReadAllBytes(pdf);
                output.Write(bytes, 0, bytes.Length);
            }
            finally
            {
                try { Directory.Delete(dir, true); } catch (IOException) { }
            }
        }
    }
}
