/*
 * Entry point. Without a usable "--config <path>" argument it hands off to the interactive console
 * wizard. Otherwise it binds the file's "Migration" section to MigrationOptions, builds a
 * per-customer log, runs the selected stages through MigrationOrchestrator and prints a per-stage
 * summary.
 */
using FiscalMigrationTool.Config;
using FiscalMigrationTool.Ui;
using Microsoft.Extensions.Configuration;

// ---------------------------------------------------------------------------
// Entry point. No args = guided console wizard.
// `--config <path>` runs headless/scripted.
// ---------------------------------------------------------------------------

namespace FiscalMigrationTool;

internal class Program
{
    static async Task Main(string[] args)
    {
        Console.OutputEncoding = System.Text.Encoding.UTF8;

        var configIndex = Array.IndexOf(args, "--config");
        // When "--config" is the last argument there is no path after it, so args ["--config"]
        // also falls back to the wizard.
        if (configIndex < 0 || configIndex == args.Length - 1)
        {
            await ConsoleWizard.RunAsync();
            return;
        }

        // ---- headless mode --------------------------------------------------
        var configPath = args[configIndex + 1];
        var config = new ConfigurationBuilder()
            .AddJsonFile(Path.GetFullPath(configPath), optional: false)
            .Build();

        var options = new MigrationOptions();
        config.GetSection("Migration").Bind(options);

        // A template "logs/{CustomerName}.log" with customer "North Shop" becomes
        // "logs/North_Shop.log".
        var logPath = options.LogFilePath.Replace("{CustomerName}", options.CustomerName.Replace(" ", "_"));
        var log = Infrastructure.MigrationLogger.Create(logPath);

        var migrators = StageCatalog.CreateMigrators();
        var orchestrator = new MigrationOrchestrator(options, log, migrators);
        var results = await orchestrator.RunAsync();

        Console.WriteLine();
        Console.WriteLine("=== Migration Summary ===");
        foreach (var r in results)
        {
            Console.WriteLine($"{r.StageName,-20} read={r.Read,-6} inserted={r.Inserted,-6} skipped={r.Skipped,-6} errors={r.Errors.Count}");
            // At most five errors per stage are printed.
            foreach (var err in r.Errors.Take(5)) Console.WriteLine("    ! " + err);
        }

        // The logger is disposed only when its runtime type implements IDisposable.
        if (log is IDisposable d) d.Dispose();
    }
}
