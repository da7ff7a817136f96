/*
 * Runs the migration part of the console wizard. It counts rows per stage in the old SQL Server
 * database, the new MySQL database and the MigrationIdMap table, and shows them in a table. The
 * user picks stages, and any missing dependencies are added. After the existing-data choices and a
 * confirmation, the orchestrator runs behind a live progress display. Progress is polled: the
 * orchestrator reports the current stage name through a callback and its counts through
 * StageResult.Current, and the UI loop reads both every 250 ms. Afterwards it prints a results
 * table and an outcome panel, writes a report, and saves the run time and result on the profile.
 */
using Dapper;
using FiscalMigrationTool.Config;
using FiscalMigrationTool.Infrastructure;
using MySqlConnector;
using Spectre.Console;
using Spectre.Console.Rendering;

namespace FiscalMigrationTool.Ui;

public static partial class ConsoleWizard
{
    /// <summary>
    /// Builds one status per catalog stage and does all database work inside WithSpinner. If that
    /// helper reports an error, it shows the error and returns null. A missing table on either side
    /// gives a null count for that stage, not a failure.
    /// </summary>
    internal static async Task<List<StageStatus>?> ReadStatusAsync(MigrationProfile p)
    {
        var (stages, error) = await WithSpinner("Reading both databases...", async () =>
        {
            var statuses = StageCatalog.All.Select(l => new StageStatus { Stage = l }).ToList();

            // The old connection is disposed when this block ends, before the MySQL connection is
            // opened.
            await using (var oldCn = new Microsoft.Data.SqlClient.SqlConnection(p.BuildOldConnectionString()))
            {
                await oldCn.OpenAsync();
                foreach (var s in statuses)
                {
                    try
                    {
                        // Each stage's own count query runs with the profile's source company id
                        // passed as the CompanyId parameter.
                        s.InOldDb = await oldCn.ExecuteScalarAsync<long>(s.Stage.SourceCountSql, new { CompanyId = p.SourceCompanyId });
                    }
                    catch (Microsoft.Data.SqlClient.SqlException)
                    {
                        s.InOldDb = null; // the old database does not have this table
                    }
                }
            }

            await using var newCn = new MySqlConnection(p.BuildNewConnectionString());
            await newCn.OpenAsync();
            foreach (var s in statuses)
            {
                try
                {
                    // Counts every row in the target table, not only migrated ones, which is why
                    // the status table adds a note about default records.
                    s.InNewDb = await newCn.ExecuteScalarAsync<long>($"SELECT COUNT(*) FROM `{s.Stage.TargetTable}`");
                }
                catch (MySqlException)
                {
                    s.InNewDb = null; // the new database has no such table
                }
            }

            // MigrationIdMap is first looked up in information_schema, case-insensitively, so a
            // database without it leaves AlreadyMigrated untouched instead of throwing.
            var hasMap = await newCn.ExecuteScalarAsync<long>("""
                    SELECT COUNT(*) FROM information_schema.tables
                    WHERE table_schema = DATABASE() AND LOWER(table_name) = 'migrationidmap'
                    """) > 0;
            if (hasMap)
            {
                // One grouped query gives a count per EntityType. The lookup ignores case, and a
                // stage whose entity type has no rows gets 0.
                var counts = (await newCn.QueryAsync<(string EntityType, long Cnt)>(
                        "SELECT EntityType, COUNT(*) AS Cnt FROM MigrationIdMap GROUP BY EntityType"))
                    .ToDictionary(r => r.EntityType, r => r.Cnt, StringComparer.OrdinalIgnoreCase);
                foreach (var s in statuses)
                    s.AlreadyMigrated = counts.GetValueOrDefault(s.Stage.EntityType);
            }

            return statuses;
        });

        if (error is not null)
        {
            ShowError("Could not read the databases", error);
            return null;
        }

        return stages;
    }

    /// <summary>Adds to <paramref name="picked"/> the stages it depends on that are not in the new database yet;
    /// returns the ones added.</summary>
    internal static List<string> AddDependencies(HashSet<string> picked, Dictionary<string, long> alreadyThere)
    {
        var autoAdded = new List<string>();
        bool grew;
        // Full passes repeat until one adds nothing, so dependencies of added dependencies are
        // picked up too. Looping over a ToList copy lets picked change inside the loop. Example: C
        // needs B and B needs A, none migrated. The first pass over {C} adds B, the second adds A,
        // and the third adds nothing, giving [B, A].
        do
        {
            grew = false;
            foreach (var name in picked.ToList())
            {
                foreach (var dependency in StageCatalog.Find(name).DependsOn)
                {
                    if (picked.Contains(dependency)) continue;
                    // A dependency missing from alreadyThere counts as 0, so it gets added.
                    if (alreadyThere.GetValueOrDefault(dependency) > 0) continue; // already in the new db, links will work
                    picked.Add(dependency);
                    autoAdded.Add(dependency);
                    grew = true;
                }
            }
        } while (grew);
        return autoAdded;
    }

    private static async Task<List<StageStatus>?> ShowStatusAsync(MigrationProfile p)
    {
        var stages = await ReadStatusAsync(p);
        if (stages is null) return null;

        var table = new Table()
            .Border(TableBorder.Rounded)
            .AddColumn("Data")
            .AddColumn(new TableColumn("In old DB").RightAligned())
            .AddColumn(new TableColumn("In new DB now").RightAligned())
            .AddColumn(new TableColumn("Migrated already").RightAligned())
            .AddColumn("State");

        foreach (var s in stages)
        {
            // AlreadyMigrated 0 is "not migrated" whatever the old count is. With InOldDb 100, 100
            // migrated is "done" and 40 is "partly done". A null old count with migrations is also
            // "partly done".
            var state = s.AlreadyMigrated == 0 ? "[grey]not migrated[/]" :
                s.InOldDb is not null && s.AlreadyMigrated >= s.InOldDb ? "[green]done[/]" : "[yellow]partly done[/]";
            // A null count, from a missing table, shows as a red question mark.
            table.AddRow(Markup.Escape(s.Stage.Title), s.InOldDb?.ToString("N0") ?? "[red]?[/]",
                s.InNewDb?.ToString("N0") ?? "[red]?[/]", s.AlreadyMigrated.ToString("N0"), state);
        }

        AnsiConsole.Write(table);
        AnsiConsole.MarkupLine("[grey]\"In new DB now\" includes default records created with the company, not only migrated ones. "
            + "Already-migrated records are skipped on every later run, so a run never creates duplicates.[/]\n");
        return stages;
    }

    private static async Task RunMigrationAsync(MigrationProfile p, bool dryRun)
    {
        ShowBanner();
        AnsiConsole.Write(new Rule(dryRun
            ? "[bold]Test run[/] — everything runs, then all changes are undone"
            : "[bold red]Real migration[/] — data is saved into the new database").LeftJustified());
        AnsiConsole.WriteLine();

        var statuses = await ShowStatusAsync(p);
        if (statuses is null) { Pause(); return; }

        var prompt = new MultiSelectionPrompt<StageStatus>()
            .Title("Which data do you want to migrate?")
            .PageSize(15)
            .NotRequired()
            .InstructionsText("[grey](Space = tick/untick, Enter = continue. Ticked = not migrated yet.)[/]")
            .UseConverter(s => Markup.Escape(s.Stage.Title) +
                (s.AlreadyMigrated > 0 ? $" [grey]({s.AlreadyMigrated:N0} already migrated)[/]" : ""))
            .AddChoices(statuses);
        // Only stages with nothing migrated are ticked at first; the user can still tick the
        // others.
        foreach (var s in statuses.Where(s => s.AlreadyMigrated == 0)) prompt.Select(s); // default: the stages still to do

        // Choices are reduced to stage names in a set, which AddDependencies tests and grows.
        var picked = AnsiConsole.Prompt(prompt).Select(s => s.Stage.StageName).ToHashSet();
        if (picked.Count == 0)
        {
            AnsiConsole.MarkupLine("[yellow]Nothing selected.[/]");
            Pause();
            return;
        }

        var alreadyThere = statuses.ToDictionary(s => s.Stage.StageName, s => s.AlreadyMigrated);
        var autoAdded = AddDependencies(picked, alreadyThere);

        // The run list keeps catalog order, not selection order. That order is what the Order line
        // shows and what is passed to the options.
        var stages = StageCatalog.All.Where(s => picked.Contains(s.StageName)).ToList();

        if (autoAdded.Count > 0)
            AnsiConsole.MarkupLine("[yellow]Also added, because the data you picked needs it:[/] "
                + Markup.Escape(string.Join(", ", autoAdded.Select(n => StageCatalog.Find(n).Title))));
        AnsiConsole.MarkupLine("Order: " + Markup.Escape(string.Join("  →  ", stages.Select(s => s.Title))) + "\n");

        // what to do about records that already exist in the new database
        var existingData = await AskExistingDataAsync(p, stages);
        // A null answer ends the flow after a pause.
        if (existingData is null) { Pause(); return; }

        if (dryRun)
        {
            if (!AnsiConsole.Confirm("Start the test run?", true)) return;
        }
        else
        {
            // A missing or failed test run only produces a warning; it does not block the real
            // run.
            if (!p.LastTestRunOk)
                AnsiConsole.MarkupLine("[yellow]⚠ The last test run for this customer had errors, or there was none. Running a test first is strongly recommended.[/]");

            var warning = new Panel(
                $"""
                 From  [bold]{Markup.Escape(p.OldDatabase)}[/] — {Markup.Escape(p.SourceCompanyName)}
                 Into  [bold]{Markup.Escape(p.NewDatabase)}[/] on {Markup.Escape(p.NewServer)}

                 Take a backup of the new database before you continue.
                 If any record fails, the whole run is undone and nothing is saved.
                 """)
                .Header("[red]Real migration[/]")
                .Border(BoxBorder.Double);
            AnsiConsole.Write(warning);

            var typed = AnsiConsole.Prompt(new TextPrompt<string>("Type [bold]MIGRATE[/] to start, or press Enter to cancel:").AllowEmpty());
            // The answer is trimmed and compared ignoring case, so " migrate " starts the run and
            // an empty answer cancels.
            if (!typed.Trim().Equals("MIGRATE", StringComparison.OrdinalIgnoreCase))
            {
                AnsiConsole.MarkupLine("[grey]Cancelled.[/]");
                Pause();
                return;
            }
        }

        var now = DateTime.Now;
        var stamp = now.ToString("yyyyMMdd-HHmmss");
        // The safe customer name, a local yyyyMMdd-HHmmss stamp and "test" or "REAL" make up the
        // name. The log and the report share it and differ only in folder and extension.
        var baseName = $"{MigrationProfile.SafeFileName(p.CustomerName)}_{stamp}_{(dryRun ? "test" : "REAL")}";
        Directory.CreateDirectory(AppFolder("logs"));
        Directory.CreateDirectory(AppFolder("reports"));
        var logPath = Path.Combine(AppFolder("logs"), baseName + ".log");
        var reportPath = Path.Combine(AppFolder("reports"), baseName + ".txt");

        var options = p.ToOptions(dryRun, stages.Select(s => s.StageName), logPath);
        // The per-stage existing-data choices are written into the options, replacing any entry
        // ToOptions set for the same stage.
        foreach (var (name, mode) in existingData) options.ExistingData[name] = mode;
        var log = MigrationLogger.CreateFileOnly(logPath);
        var orchestrator = new MigrationOrchestrator(options, log, StageCatalog.CreateMigrators());

        AnsiConsole.MarkupLine("[grey]Keep this window open. If you close it or press Ctrl+C, nothing is saved.[/]\n");

        var results = new List<StageResult>();
        Exception? failure = null;
        var started = DateTime.Now;
        // The display is not cleared afterwards, so the final bars stay on screen above the
        // results table.
        await AnsiConsole.Progress()
            .AutoClear(false)
            .Columns(new TaskDescriptionColumn { Alignment = Justify.Left }, new ProgressBarColumn(), new PercentageColumn(),
                new ElapsedTimeColumn(), new SpinnerColumn())
            .StartAsync(async ctx =>
            {
                // Each stage gets an unstarted task with maximum 1 until it reports how many rows
                // it read.
                var tasks = stages.ToDictionary(s => s.StageName,
                    s => ctx.AddTask(Markup.Escape(s.Title), autoStart: false, maxValue: 1));
                string? current = null, shown = null;

                // The callback only stores the stage name; all UI changes happen in the polling
                // loop below.
                var run = orchestrator.RunAsync(name => current = name);
                while (!run.IsCompleted)
                {
                    // Current is read once so the comparison and the updates use the same name
                    // even if the callback changes it meanwhile.
                    var next = current;
                    if (next is not null && next != shown)
                    {
                        if (shown is not null)
                        {
                            // When a new stage starts, the previous stage's bar is filled to its
                            // maximum.
                            tasks[shown].Value = tasks[shown].MaxValue;
                        }

                        tasks[next].StartTask();
                        tasks[next].IsIndeterminate = true;
                        shown = next;
                    }

                    // Live counts are used only when StageResult.Current belongs to the shown
                    // stage and has read rows. Done is capped at Read, so Read 500 and Done 520
                    // show 500 of 500.
                    var r = StageResult.Current;
                    if (shown is not null && r?.StageName == shown && r.Read > 0)
                    {
                        var task = tasks[shown];
                        task.IsIndeterminate = false;
                        task.MaxValue = r.Read;
                        task.Value = Math.Min(r.Done, r.Read);
                        task.Description = StageLabel(StageCatalog.Find(shown), r);
                    }

                    // Wakes every 250 ms, or as soon as the run finishes.
                    await Task.WhenAny(run, Task.Delay(250));
                }

                // Awaiting rethrows the orchestrator's exception. It is kept in failure, and
                // results stays the empty list.
                try { results = await run; }
                catch (Exception ex) { failure = ex; }

                // Stages without a result show "not run" at zero. The others are filled, with a
                // maximum of at least 1 so a stage that read nothing still shows full.
                foreach (var s in stages)
                {
                    var task = tasks[s.StageName];
                    var result = results.FirstOrDefault(x => x.StageName == s.StageName);
                    task.IsIndeterminate = false;
                    if (result is null)
                    {
                        task.Description = Markup.Escape(s.Title) + " [grey]not run[/]";
                        task.Value = 0;
                    }
                    else
                    {
                        task.MaxValue = Math.Max(result.Read, 1);
                        task.Value = task.MaxValue;
                        task.Description = StageLabel(s, result);
                    }
                    task.StopTask();
                }
            });

        (log as IDisposable)?.Dispose();

        // Elapsed time runs from just before the progress display, so prompts are not counted.
        var elapsed = DateTime.Now - started;

        AnsiConsole.WriteLine();
        var table2 = new Table()
            .Border(TableBorder.Rounded)
            .AddColumn("Data")
            .AddColumn(new TableColumn("Read").RightAligned())
            .AddColumn(new TableColumn("Removed").RightAligned())
            .AddColumn(new TableColumn("Use existing").RightAligned())
            .AddColumn(new TableColumn("Added").RightAligned())
            .AddColumn(new TableColumn("Renamed").RightAligned())
            .AddColumn(new TableColumn("Skipped").RightAligned())
            .AddColumn(new TableColumn("Errors").RightAligned());
        // A stage name that Find does not resolve is shown as it is.
        foreach (var r in results)
            table2.AddRow(
                Markup.Escape(StageCatalog.Find(r.StageName)?.Title ?? r.StageName),
                r.Read.ToString("N0"),
                r.Removed.ToString("N0") + (r.KeptInUse.Count > 0 ? $" [yellow](+{r.KeptInUse.Count:N0} kept)[/]" : ""),
                r.Reused.ToString("N0"),
                r.Inserted.ToString("N0"),
                r.Renamed > 0 ? $"[yellow]{r.Renamed:N0}[/]" : "0",
                r.Skipped.ToString("N0"),
                r.Errors.Count > 0 ? $"[red]{r.Errors.Count:N0}[/]" : "[green]0[/]");
        if (results.Count > 0) AnsiConsole.Write(table2);

        var outcome = orchestrator.Outcome;
        // A caught exception takes precedence over the orchestrator's outcome. StoppedOnErrors
        // reports the last result in the list, the last stage that ran.
        var (message, colour) = failure is not null
            ? ("Could not finish — nothing was saved.\n" + failure.Message, "red")
            : outcome switch
            {
                MigrationOutcome.Committed =>
                    ("Migration finished and saved.\nCheck a few customers, items and accounts in FiscalApp.", "green"),
                MigrationOutcome.TestRunRolledBack =>
                    ("Test run finished with no errors. Nothing was saved.\nYou can now run the real migration.", "green"),
                MigrationOutcome.StoppedOnErrors =>
                    (StoppedMessage(results.Last()), "red"),
                _ => ("Nothing was run.", "yellow"),
            };
        // These notes are added to any outcome message when a stage kept in-use records or renamed
        // duplicates.
        if (results.Any(r => r.KeptInUse.Count > 0))
            message += "\nSome existing records could not be removed because other data uses them; they were kept and used instead — see the report.";
        if (results.Any(r => r.Renamed > 0))
            message += "\nSome names/codes already existed and were saved with the old id added, e.g. \"PCS(25)\" — see the log.";

        // The whole message is escaped, so exception text and stage titles print literally,
        // including square brackets.
        AnsiConsole.Write(new Panel(Markup.Escape(message))
            .Header(dryRun ? "Test run" : "Real migration")
            .BorderColor(colour == "green" ? Color.Green : colour == "red" ? Color.Red : Color.Yellow)
            .Expand());

        WriteReport(reportPath, logPath, p, dryRun, stages, results, outcome, failure, elapsed);
        AnsiConsole.MarkupLine($"\nReport: [link]{Markup.Escape(reportPath)}[/]");
        AnsiConsole.MarkupLine($"Full log: [grey]{Markup.Escape(logPath)}[/]");

        // The pattern "Committed or TestRunRolledBack" binds tighter than &&, so ok is true only
        // when nothing threw and the outcome is one of those two.
        var ok = failure is null && outcome is MigrationOutcome.Committed or MigrationOutcome.TestRunRolledBack;
        if (dryRun)
        {
            // A test run stores its time and result either way. LastTestRunOk drives the warning
            // before the next real run. A real run stores its time only when committed.
            p.LastTestRunUtc = DateTime.UtcNow;
            p.LastTestRunOk = ok;
        }
        else if (outcome == MigrationOutcome.Committed) p.LastRealRunUtc = DateTime.UtcNow;
        p.Save();

        // The prompt defaults to yes when the run did not succeed.
        if (AnsiConsole.Confirm("Open the report now?", !ok))
            OpenInShell(reportPath);

        // Builds the red stop message from the stage title, or the stage name if Find does not
        // resolve it, and that stage's error count.
        static string StoppedMessage(StageResult bad) =>
            $"Stopped at \"{StageCatalog.Find(bad.StageName)?.Title ?? bad.StageName}\" with {bad.Errors.Count:N0} error(s). Nothing was saved.\n"
            + "Open the report to see which records failed, fix them in the old system, and run again.";
    }
}
