/*
 * Covers three parts of the console wizard: asking what to do with records already in the new
 * database, writing the plain-text migration report, and the interactive flow that posts customer
 * and vendor opening balances. AskExistingDataAsync returns a per-stage mode map, or null when the
 * run should not go on. WriteReport turns stage results into a fixed-width text file.
 * OpeningBalancesAsync runs in a set order: pick the balance kinds, dates and branch; check the
 * new company; read balances; write a preview CSV; get a typed confirmation; post with a progress
 * bar; then write a second CSV and show a summary.
 */
using System.Text;
using Dapper;
using FiscalMigrationTool.Config;
using FiscalMigrationTool.Infrastructure;
using MySqlConnector;
using Serilog;
using Spectre.Console;
using Spectre.Console.Rendering;

namespace FiscalMigrationTool.Ui
{
    public static partial class ConsoleWizard
    {
        /// <summary>
        /// Looks at the data already in the new database for each picked stage.
        /// Shows a short list and asks what to do about it, per stage. Returns a mode for each stage, or null if the
        /// user cancels or the new database cannot be read.
        /// </summary>
        private static async Task<Dictionary<string, ExistingDataMode>?> AskExistingDataAsync(
            MigrationProfile p, List<StageInfo> stages)
        {
            // A fresh connection is opened and disposed inside the spinner lambda. The wrapped
            // result carries either an Error or a Value, and the checks below rely on that.
            var reading = await WithSpinner("Checking for data already in the new database...", async () =>
            {
                await using var readCn = new MySqlConnection(p.BuildNewConnectionString());
                await readCn.OpenAsync();
                return await ExistingDataService.SummarizeAsync(readCn, stages.Select(s => s.StageName));
            });
            if (reading.Error != null)
            {
                ShowError("Could not read the new database", reading.Error);
                return null;
            }

            // Keys ignore case, so lookups by stage name still match when casing differs. Stages
            // with no existing data get no entry. An empty map therefore means nothing needed
            // asking, while null means cancel or a read error.
            var modes = new Dictionary<string, ExistingDataMode>(StringComparer.OrdinalIgnoreCase);
            var existing = reading.Value!;
            if (existing.Count == 0) return modes;

            AnsiConsole.Write(new Rule("[bold]Data already in the new database[/]").LeftJustified());
            foreach (var e in existing)
            {
                var title = StageCatalog.Find(e.Spec.StageName)?.Title ?? e.Spec.StageName;
                // Samples are only a few names. When the count is larger, an ellipsis shows there
                // are more: for 12 existing records with samples A, B and C, this gives "A, B, C,
                // …".
                var names = string.Join(", ", e.Samples) + (e.Count > e.Samples.Count ? ", …" : "");
                AnsiConsole.MarkupLine($"\n[bold]{Markup.Escape(title)}[/]: {e.Count:N0} already in the new database " +
                    $"[grey]({Markup.Escape(names)})[/]");
                var action = AnsiConsole.Prompt(
                    new SelectionPrompt<ExistingChoice>()
                        .Title("What should the migration do with them?")
                        .UseConverter(c => c switch
                        {
                            ExistingChoice.Keep =>
                                "Continue, keep the existing ones [grey](an old record with the same name/code uses the existing one; the rest are added)[/]",
                            ExistingChoice.Replace =>
                                "Continue, remove the existing ones and create them again from the old data [grey](ones still used elsewhere are kept)[/]",
                            _ => "Cancel the migration",
                        })
                        .AddChoices(new[] { ExistingChoice.Keep, ExistingChoice.Replace, ExistingChoice.Cancel }));
                // Cancelling on any stage returns null, so the choices already made for earlier
                // stages are dropped as well.
                if (action == ExistingChoice.Cancel)
                {
                    AnsiConsole.MarkupLine("[grey]Cancelled.[/]");
                    return null;
                }
                // Only an explicit Replace maps to Replace; every other answer that gets this far
                // is Keep.
                modes[e.Spec.StageName] = action == ExistingChoice.Replace
                    ? ExistingDataMode.Replace
                    : ExistingDataMode.Keep;
                AnsiConsole.MarkupLine(action == ExistingChoice.Replace
                    ? $"[yellow]{Markup.Escape(title)}: existing records will be removed[/]"
                    : $"[green]{Markup.Escape(title)}: existing records are kept and used[/]");
            }
            AnsiConsole.WriteLine();
            return modes;
        }

        /// <summary>
        /// Builds markup such as "Title 950/1,000", where Done comes before Read. A red error count
        /// is added only when the stage has errors.
        /// </summary>
        private static string StageLabel(StageInfo s, StageResult r)
        {
            var label = $"{Markup.Escape(s.Title)} [grey]{r.Done:N0}/{r.Read:N0}[/]";
            if (r.Errors.Count > 0) label += $" [red]{r.Errors.Count:N0} errors[/]";
            return label;
        }

        /// <summary>
        /// The whole report is built in memory and then written in one call as UTF-8, which
        /// overwrites any file already at the path.
        /// </summary>
        internal static void WriteReport(string path, string logPath, MigrationProfile p, bool dryRun,
            List<StageInfo> stages, List<StageResult> results, MigrationOutcome outcome,
            Exception? failure, TimeSpan elapsed)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"FISCAL DATA MIGRATION REPORT — {(dryRun ? "TEST RUN (nothing saved)" : "REAL MIGRATION")}");
            sb.AppendLine(new string('=', 70));
            sb.AppendLine($"Customer : {p.CustomerName}");
            // The colons in the elapsed-time format are escaped because a custom TimeSpan format
            // treats an unescaped colon as an error.
            sb.AppendLine($"Date     : {DateTime.Now:dd-MMM-yyyy HH:mm}   (took {elapsed:hh\\:mm\\:ss})");
            sb.AppendLine($"PC/user  : {Environment.MachineName} / {Environment.UserName}");
            sb.AppendLine($"From     : {p.OldServer} / {p.OldDatabase} — {p.SourceCompanyName} (#{p.SourceCompanyId})");
            sb.AppendLine($"To       : {p.NewServer}:{p.NewPort} / {p.NewDatabase}");
            sb.AppendLine($"Stages   : {string.Join(", ", stages.Select(s => s.Title))}");
            // A failure takes precedence over the outcome, and its message goes in this line; the
            // full exception goes under TECHNICAL DETAIL further down.
            sb.AppendLine($"Result   : {(failure != null ? "FAILED — " + failure.Message : outcome.ToString())}");
            sb.AppendLine();
            // The column widths add up to 28+8+9+9+8+9+9+8 = 88, which matches the dashed rule on
            // the next line and the width of each data row.
            sb.AppendLine($"{"Data",-28}{"Read",8}{"Removed",9}{"Existing",9}{"Added",8}{"Renamed",9}{"Skipped",9}{"Errors",8}");
            sb.AppendLine(new string('-', 88));
            foreach (var r in results)
            {
                var title = StageCatalog.Find(r.StageName)?.Title ?? r.StageName;
                // The Existing column prints Reused, meaning old records that were matched to a
                // record already in the new database.
                sb.AppendLine($"{title,-28}{r.Read,8}{r.Removed,9}{r.Reused,9}{r.Inserted,8}{r.Renamed,9}{r.Skipped,9}{r.Errors.Count,8}");
            }
            sb.AppendLine("Removed = existing records removed first (Replace). Existing = old records that use a record already in the new database.");
            // Sections for kept records and for errors appear only for stages that have any, so a
            // clean run ends straight after the table and the log path.
            foreach (var r in results.Where(r => r.KeptInUse.Count > 0))
            {
                sb.AppendLine();
                sb.AppendLine($"KEPT, STILL IN USE — {StageCatalog.Find(r.StageName)?.Title ?? r.StageName} ({r.KeptInUse.Count})");
                sb.AppendLine(new string('-', 70));
                foreach (var line in r.KeptInUse) sb.AppendLine("  " + line);
            }
            foreach (var r in results.Where(r => r.Errors.Count > 0))
            {
                sb.AppendLine();
                sb.AppendLine($"ERRORS — {StageCatalog.Find(r.StageName)?.Title ?? r.StageName} ({r.Errors.Count})");
                sb.AppendLine(new string('-', 70));
                foreach (var line in r.Errors) sb.AppendLine("  " + line);
            }
            if (failure != null)
            {
                sb.AppendLine();
                sb.AppendLine("TECHNICAL DETAIL");
                sb.AppendLine(failure.ToString());
            }
            sb.AppendLine();
            sb.AppendLine($"Full log: {logPath}");
            File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// Reads each customer's and vendor's balance in the old app on a closing date, writes an Excel-ready file so you can
        /// check the amounts, then posts them as opening balances in FiscalApp on the chosen opening date.
        /// </summary>
        private static async Task OpeningBalancesAsync(MigrationProfile p)
        {
            ShowBanner();
            AnsiConsole.Write(new Rule(
                "[bold]Customer and vendor opening balances[/] — from the old app's closing balances").LeftJustified());
            AnsiConsole.MarkupLine("[grey]Each customer's and vendor's balance in the old app on the closing date " +
                "becomes their opening balance in FiscalApp (against Opening Balance Equity). You see a preview " +
                "first; nothing is saved until you confirm.[/]\n");

            var chosen = AnsiConsole.Prompt(new MultiSelectionPrompt<string>()
                .Title("Which balances?")
                .InstructionsText("[grey](Space = tick/untick, Enter = continue)[/]")
                .AddChoices("Customers (receivable balances)", "Vendors (payable balances)")
                .Select("Customers (receivable balances)")
                .Select("Vendors (payable balances)"));
            // Both choices start ticked. The prompt result is turned into two flags that are
            // passed to every migrator call below.
            bool customers = chosen.Contains("Customers (receivable balances)");
            bool vendors = chosen.Contains("Vendors (payable balances)");

            var closing = AskDate("Closing date in the old app (balances up to and including this day):", DateTime.Today);
            // The opening date defaults to the day after the closing date, and the closing date is
            // passed as its minimum.
            var opening = AskDate("Opening balance date in FiscalApp:", closing.AddDays(1), minimum: closing);

            // Branches come from the new database. A read error and an empty branch list both end
            // the flow before anything else is asked.
            var branches = await WithSpinner("Reading branches...", async () =>
            {
                await using var cnBranches = new MySqlConnection(p.BuildNewConnectionString());
                await cnBranches.OpenAsync();
                return (await cnBranches.QueryAsync<NamedId>("SELECT Id, Name FROM TblBranch ORDER BY Id")).ToList();
            });
            if (branches.Error != null || branches.Value!.Count == 0)
            {
                ShowError("No branch", branches.Error ?? "The new company has no branch.");
                Pause();
                return;
            }
            // With exactly one branch it is used without asking; otherwise the user picks one, and
            // a branch with no name is shown as its id.
            var branch = branches.Value!.Count == 1
                ? branches.Value![0]
                : Choose("Post the opening balances into which branch?", branches.Value!, b => b.Name ?? $"#{b.Id}");

            var migrator = new OpeningBalances.ClientOpeningBalanceMigrator(p);

            var ready = await WithSpinner("Checking FiscalApp preferences...",
                () => migrator.CheckNewCompanyAsync(customers, vendors));
            // For the readiness check, a non-null Value is a message saying what is not ready, and
            // null means ready. Both that message and a read error stop the flow.
            if (ready.Error != null || ready.Value != null)
            {
                ShowError("FiscalApp is not ready for opening balances", ready.Error ?? ready.Value);
                Pause();
                return;
            }

            var read = await WithSpinner("Reading balances from both databases...",
                () => migrator.ReadAsync(closing, customers, vendors));
            if (read.Error != null)
            {
                ShowError("Could not read the balances", read.Error);
                Pause();
                return;
            }
            var snap = read.Value!;

            ShowBalanceSummary(snap, customers, vendors);

            // The same timestamp goes into the preview file name and the posted file name, so the
            // two files of one run sort together.
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            Directory.CreateDirectory(AppFolder("reports"));
            var previewPath = Path.Combine(AppFolder("reports"),
                MigrationProfile.SafeFileName(p.CustomerName) + "_" + stamp + "_balances-preview.csv");
            // The preview is written before any choice is offered, so the user can review every
            // client, including rows with a Problem, before saving anything.
            WriteBalanceCsv(previewPath, snap, closing, opening, posted: false);
            AnsiConsole.MarkupLine("Preview with every client (opens in Excel): [link]" + Markup.Escape(previewPath) + "[/]\n");

            // Only rows without a Problem are posted. Rows with a Problem stay in the CSV files
            // but are never sent to PostAsync.
            var balances = snap.Rows.Where(r => r.Problem == null).ToList();
            while (true)
            {
                // When no row can be posted, the Post option is left out. Opening the preview
                // loops back to this menu, and only choosing Post leaves the loop.
                var what = Choose("What now?", balances.Count > 0
                    ? new[] { "Post these opening balances now", "Open the preview in Excel", "Back (nothing saved)" }
                    : (IEnumerable<string>)new[] { "Open the preview in Excel", "Back (nothing saved)" }, c => c);
                if (what == "Back (nothing saved)") return;
                if (what == "Open the preview in Excel") { OpenInShell(previewPath); continue; }
                break;
            }

            AnsiConsole.Write(new Panel(
                    new Markup($"[bold]{balances.Count:N0}[/] opening balance(s) dated [bold]{opening:dd-MMM-yyyy}[/] into " +
                               $"branch [bold]{Markup.Escape(branch.Name ?? "")}[/]\n" +
                               $"in [bold]{Markup.Escape(p.NewDatabase)}[/] on {Markup.Escape(p.NewServer)}.\n\n" +
                               "Each client is saved on its own. Clients that already have an unpaid opening balance are " +
                               "updated, not duplicated.\nClients that already have payments against their opening " +
                               "balance are left alone and listed as errors."))
                .Header("[red]Post opening balances[/]")
                .Border(BoxBorder.Double));
            var confirm = AnsiConsole.Prompt(new TextPrompt<string>(
                "Type [bold]POST[/] to start, or press Enter to cancel:").AllowEmpty());
            // The typed answer is trimmed and compared without regard to case, so " post " also
            // starts posting. Anything else, including an empty answer, cancels.
            if (!confirm.Trim().Equals("POST", StringComparison.OrdinalIgnoreCase))
            {
                AnsiConsole.MarkupLine("[grey]Cancelled — nothing saved.[/]");
                Pause();
                return;
            }

            // Set from inside the progress callback and read after posting to choose the summary
            // row and the final message.
            bool stoppedEarly = false;
            await AnsiConsole.Progress().AutoClear(false)
                .Columns(new TaskDescriptionColumn { Alignment = Justify.Left }, new ProgressBarColumn(),
                    new PercentageColumn(), new ElapsedTimeColumn(), new SpinnerColumn())
                .StartAsync(async ctx =>
                {
                    // The maximum is at least 1, so the bar always has a positive range.
                    var task = ctx.AddTask("Posting opening balances", maxValue: Math.Max(balances.Count, 1));
                    int done = 0, errors = 0;
                    // The callback runs once per client result, keeping counts and the bar
                    // description up to date. Its return value is handed back to PostAsync: true
                    // to go on, false to stop.
                    await migrator.PostAsync(balances, closing, opening, (int)branch.Id, r =>
                    {
                        done++;
                        // Any result that begins with "ERROR" counts as an error, both here and in
                        // the summary counts below.
                        if (r.PostResult?.StartsWith("ERROR") == true) errors++;
                        task.Value = done;
                        task.Description = $"Posting opening balances [grey]{done:N0}/{balances.Count:N0}[/]" +
                            (errors > 0 ? $" [red]{errors:N0} errors[/]" : "");
                        // The test can only be true at the third result, so it stops the run only
                        // when the first three clients all failed; errors after that never stop
                        // it. The flag is reassigned on every call, so it ends up matching the
                        // last result seen.
                        return !(stoppedEarly = done == 3 && errors == 3);
                    });
                });

            var reportPath = Path.Combine(AppFolder("reports"),
                MigrationProfile.SafeFileName(p.CustomerName) + "_" + stamp + "_balances-POSTED.csv");
            // Written after posting with posted set to true, using the same snapshot and the same
            // timestamp as the preview.
            WriteBalanceCsv(reportPath, snap, closing, opening, posted: true);
            // Rows still without a PostResult were never reached. For example, with 10 balances
            // and a stop after three errors, 3 rows are posted and 7 are shown as Not posted.
            var posted = balances.Where(r => r.PostResult != null).ToList();
            var created = posted.Count(r => r.PostResult == "Created");
            var updated = posted.Count(r => r.PostResult!.StartsWith("Updated"));
            var unchanged = posted.Count(r => r.PostResult == "Unchanged");
            var failed = posted.Count(r => r.PostResult!.StartsWith("ERROR"));
            var summary = new Table().Border(TableBorder.Rounded).AddColumn("Result").AddColumn(new TableColumn("Clients").RightAligned());
            summary.AddRow("[green]Created[/]", created.ToString("N0"));
            summary.AddRow("Updated", updated.ToString("N0"));
            summary.AddRow("[grey]Unchanged (already the same)[/]", unchanged.ToString("N0"));
            summary.AddRow(failed > 0 ? "[red]Errors[/]" : "Errors", failed.ToString("N0"));
            if (stoppedEarly) summary.AddRow("[yellow]Not posted (stopped)[/]", (balances.Count - posted.Count).ToString("N0"));
            AnsiConsole.Write(summary);
            // After an early stop, the first posted result is one of the three errors, so its text
            // explains why posting stopped.
            if (stoppedEarly)
                ShowError("Stopped after 3 errors in a row",
                    posted.First().PostResult + "\n" +
                    "Fix this (for example the user's rights for opening balances, or the books closing date) and run again.");
            else if (failed > 0)
                AnsiConsole.MarkupLine("[yellow]Some clients failed — see the report. Fix them and run this again; the others will show as Unchanged.[/]");
            else
                AnsiConsole.MarkupLine("[green]Opening balances posted.[/] Compare the Customer/Vendor balance reports in FiscalApp with the old app.");
            AnsiConsole.MarkupLine("Report: [link]" + Markup.Escape(reportPath) + "[/]");
            // The default answer is yes when anything failed or posting stopped, so the report is
            // opened when there is something to look at.
            if (AnsiConsole.Confirm("Open the report now?", defaultValue: failed > 0 || stoppedEarly))
                OpenInShell(reportPath);
        }
    }
}
