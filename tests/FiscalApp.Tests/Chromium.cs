using System.Runtime.CompilerServices;

namespace FiscalApp.Tests
{
    // The tests are the host of PdfGeneratorService: they name Debian's Chromium (apt `chromium`) as a host does,
    // through PUPPETEER_EXECUTABLE_PATH, unless the environment names one already, so no browser download is tried.
    internal static class Chromium
    {
        public const string DebianPath = "/usr/bin/chromium";

        [ModuleInitializer]
        internal static void NameTheBrowser()
        {
            if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("PUPPETEER_EXECUTABLE_PATH")) && File.Exists(DebianPath))
                Environment.SetEnvironmentVariable("PUPPETEER_EXECUTABLE_PATH", DebianPath);
        }
    }
}
