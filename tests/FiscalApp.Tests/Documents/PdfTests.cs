/*
 * Renders one HTML document in English and Arabic with PdfGeneratorService to PDF and to PNG, then
 * checks the bytes directly: one A4 page in the PDF, and a PNG as wide as asked.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using FiscalApp.Lib.Services;
using Xunit;

namespace FiscalApp.Tests.Documents
{
    // HTML to PDF and PNG through PuppeteerSharp on the installed Chromium (PUPPETEER_EXECUTABLE_PATH).
    public class PdfTests
    {
        private const string Html = """
            <!DOCTYPE html><html><head><meta charset="utf-8"></head>
            <body style="font-family:Arial"><h1>Tax Invoice فاتورة ضريبية</h1><p>INV-00042 · AED 1,050.00</p></body></html>
            """;

        [Fact]
        public async Task A_document_renders_to_a_one_page_a4_pdf_and_to_a_png_of_the_printers_width()
        {
            var renderer = new PdfGeneratorService();

            var pdf = await renderer.GeneratePdfFromHtmlAsync(Html);
            // Latin-1 maps each byte to one character, so the binary PDF can be searched as text.
            var text = Encoding.Latin1.GetString(pdf);
            Assert.StartsWith("%PDF-", text);
            var page = Assert.Single(Regex.Matches(text, @"/Type /Page\b.*?/MediaBox \[0 0 ([\d.]+) ([\d.]+)\]", RegexOptions.Singleline));
            var (width, height) = (double.Parse(page.Groups[1].Value, CultureInfo.InvariantCulture), double.Parse(page.Groups[2].Value, CultureInfo.InvariantCulture));
            // A4 is 595 by 842 points; the one-point margin absorbs rounding.
            Assert.True(Math.Abs(width - 595) < 1 && Math.Abs(height - 842) < 1, $"{width} x {height} points is not A4");

            var png = await renderer.GeneratePngFromHtmlAsync(Html, 576);
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png[..4]);
            // The PNG header holds the width at byte 16 and the height at byte 20, both
            // big-endian.
            Assert.Equal(576, BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16, 4)));
            Assert.True(BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20, 4)) > 100);   // the full page, past the 100 px viewport
        }
    }
}
