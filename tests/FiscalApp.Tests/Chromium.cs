using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace FiscalApp.Tests
{
    // The tests are the host of PdfGeneratorService: they name Debian's Chromium (apt `chromium`) as a host does,
    // through PUPPETEER_EXECUTABLE_PATH, unless the environment names one already, so no browser download is tried.
    // The library keeps its browser open for the life of the process; when the test run ends, the browser it started
    // (a child of this process) is stopped with it instead of being left behind.
    internal static class Chromium
    {
        public const string DebianPath = "/usr/bin/chromium";

        [ModuleInitializer]
        internal static void NameTheBrowser()
        {
            if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("PUPPETEER_EXECUTABLE_PATH")) && File.Exists(DebianPath))
                Environment.SetEnvironmentVariable("PUPPETEER_EXECUTABLE_PATH", DebianPath);
            // ProcessExit runs at a normal shutdown; a process that is killed outright skips it.
            AppDomain.CurrentDomain.ProcessExit += (_, _) => StopBrowser();
        }

        private static void StopBrowser()
        {
            // Without /proc, as off Linux, nothing is stopped.
            foreach (var dir in Directory.Exists("/proc") ? Directory.GetDirectories("/proc") : Array.Empty<string>())
            {
                try
                {
                    // /proc/<pid>/stat: "pid (name) state ppid ..."
                    var stat = File.ReadAllText(Path.Combine(dir, "stat"));
                    // The fields are split after the last ')' because a name may hold spaces;
                    // field 1 after the state is the parent pid. Only direct children of this
                    // process are matched.
                    if (stat.Contains("(chromium)") && int.Parse(stat[(stat.LastIndexOf(')') + 2)..].Split(' ')[1]) == Environment.ProcessId)
                        Process.GetProcessById(int.Parse(Path.GetFileName(dir))).Kill();
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException or ArgumentException or InvalidOperationException)
                {
                    // not a process, or gone already
                }
            }
        }
    }
}
