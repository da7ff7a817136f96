/*
 * Renders complete HTML documents to A4 PDF or full-page PNG bytes through one headless Chromium
 * browser. The browser is shared by every instance of the service. Both public methods obtain it
 * from GetBrowserAsync, which launches it on first use and again whenever it has disconnected.
 * Each call then opens its own page and disposes it when done.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using PuppeteerSharp;
using PuppeteerSharp.Media;

namespace FiscalApp.Lib.Services
{
    // Renders a complete HTML document to PDF with a headless Chromium (PuppeteerSharp).
    public class PdfGeneratorService : IPdfGeneratorService
    {
        /// <summary>
        /// The field is static, so one browser process serves the whole application. The semaphore
        /// serializes only launching; open pages are used without the lock.
        /// </summary>
        private static IBrowser? _browser;
        private static readonly SemaphoreSlim _browserLock = new(1, 1);

        private async Task<IBrowser> GetBrowserAsync()
        {
            // This fast path skips the lock when a connected browser already exists.
            if (_browser != null && _browser.IsConnected)
                return _browser;

            await _browserLock.WaitAsync();
            try
            {
                // The check is repeated after the lock is taken, so callers that queued behind a
                // launch reuse that browser instead of starting a second one.
                if (_browser != null && _browser.IsConnected)
                    return _browser;

                // The host may name an installed Chromium (PUPPETEER_EXECUTABLE_PATH, e.g. /usr/bin/chromium);
                // otherwise the Chromium build is downloaded if it isn't already there.
                var executablePath = Environment.GetEnvironmentVariable("PUPPETEER_EXECUTABLE_PATH");
                if (string.IsNullOrWhiteSpace(executablePath))
                    await new BrowserFetcher().DownloadAsync();

                _browser = await Puppeteer.LaunchAsync(new LaunchOptions
                {
                    Headless = true,
                    ExecutablePath = string.IsNullOrWhiteSpace(executablePath) ? null : executablePath,
                    Args = new[] { "--no-sandbox", "--disable-setuid-sandbox" }
                });
                return _browser;
            }
            finally
            {
                // The release sits in finally so a failed download or launch can't leave the
                // semaphore held and block every later call.
                _browserLock.Release();
            }
        }

        public async Task<byte[]> GeneratePdfFromHtmlAsync(string html)
        {
            var browser = await GetBrowserAsync();
            await using var page = await browser.NewPageAsync();
            await page.SetContentAsync(html);

            return await page.PdfDataAsync(new PdfOptions
            {
                Format = PaperFormat.A4,
                PrintBackground = true,
                MarginOptions = new MarginOptions { Top = "10mm", Bottom = "10mm", Left = "10mm", Right = "10mm" },
            });
        }

        public async Task<byte[]> GeneratePngFromHtmlAsync(string html, int widthPx)
        {
            var browser = await GetBrowserAsync();
            await using var page = await browser.NewPageAsync();
            // The height of 100 is only the starting viewport. FullPage captures the whole content
            // height, while widthPx fixes the layout width.
            await page.SetViewportAsync(new ViewPortOptions { Width = widthPx, Height = 100, DeviceScaleFactor = 1 });
            await page.SetContentAsync(html);
            return await page.ScreenshotDataAsync(new ScreenshotOptions { FullPage = true, Type = ScreenshotType.Png, OmitBackground = false });
        }
    }
}
