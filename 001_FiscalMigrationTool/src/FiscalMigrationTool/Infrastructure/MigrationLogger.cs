/*
 * Builds Serilog loggers for a migration run: one writes to the console and to a daily rolling
 * file, the other (for data checks) writes only to a file. Both log Information and above.
 */
using Serilog;

namespace FiscalMigrationTool.Infrastructure;

/// <summary>
/// File sinks cap each file at 1 GiB (1024×1024×1024 bytes) without rolling on size, so Serilog
/// stops writing that file at the cap; the file-only logger never rolls by time.
/// </summary>
public static class MigrationLogger
{
    /// <summary>Console + a log file that rolls over daily.</summary>
    public static ILogger Create(string logFilePath) => new LoggerConfiguration()
        .MinimumLevel.Information()
        .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
        .WriteTo.File(
            logFilePath,
            outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
            fileSizeLimitBytes: 1024L * 1024 * 1024,
            rollOnFileSizeLimit: false,
            rollingInterval: RollingInterval.Day,
            retainedFileCountLimit: 31)
        .CreateLogger();

    /// <summary>A quiet logger for data checks: just a file, no console output.</summary>
    public static ILogger CreateFileOnly(string logFilePath) => new LoggerConfiguration()
        .MinimumLevel.Information()
        .WriteTo.File(
            logFilePath,
            outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
            fileSizeLimitBytes: 1024L * 1024 * 1024,
            rollOnFileSizeLimit: false,
            rollingInterval: RollingInterval.Infinite,
            retainedFileCountLimit: 31)
        .CreateLogger();
}
