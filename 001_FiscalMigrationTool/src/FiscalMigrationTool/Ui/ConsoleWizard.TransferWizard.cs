/*
 * Runs the interactive migration console: each pass optionally reloads the saved profile, then
 * asks for the source SQL Server connection, database and company. It then resolves the transfer
 * names to run, shows the planned steps and runs them after confirmation. From the second pass on,
 * the prior pass's profile is passed to every prompt as the previous answer, and prompts mark a
 * current value with a star when it matches. Running happens in two phases: base import and
 * rebuild stages go through one runner first, then each extra transfer's .NET stages and MySQL
 * export stages run in turn. A result summary is printed at the end.
 */
using System.Data;
using System.Text.Json;
using Dapper;
using Microsoft.Data.SqlClient;
using Spectre.Console;
using FiscalMigrationTool;
using FiscalMigrationTool.Config;
using FiscalMigrationTool.Data;
using FiscalMigrationTool.Infrastructure;
using FiscalMigrationTool.Transfers;

namespace FiscalMigrationTool.Ui;

/// <summary>Interactive wizard: profile → transfer selection → run, with a coloured step-by-step summary like upgradedb.sh.</summary>
public static partial class ConsoleWizard
{
    public static async Task RunAsync(MigrationProfile profile, CancellationToken ct)
    {
        AnsiConsole.Write(new FigletText("FiscalMigration").Color(Color.Cyan1));
        AnsiConsole.MarkupLine("[grey]Edits a copy of OldFiscal only — the live database is opened read-only.[/]\n");

        bool first = true;
        while (true)
        {
            if (!first)
            {
                AnsiConsole.WriteLine();
                AnsiConsole.MarkupLine("[bold cyan]─── Wizard restarted (★ = your previous answer) ───[/]\n");
            }
            // On the first pass there is nothing to compare against. Later, if the saved file is
            // not reloaded, previous and profile are the same object, so each prompt's current
            // value shows a star.
            var previous = first ? null : profile;
            first = false;

            if (AnsiConsole.Confirm("Use the saved profile file as the starting point?", defaultValue: true))
            {
                // When no file exists, the loop restarts without touching the connection prompts;
                // first is already false, so the restart banner appears.
                if (MigrationProfileStore.Load() is { } loaded)
                    profile = loaded;
                else
                {
                    AnsiConsole.MarkupLine("[yellow]No profile file found — copy appsettings.json to profile.json and fill in the connection details.[/]");
                    continue;
                }
            }

            ConnectionSetup(profile, previous);
            await SelectionSetup(profile, previous, ct);

            // An empty selection restarts the wizard rather than running an empty plan.
            var resolved = TransferSelection.Resolve(profile);
            if (resolved.Count == 0)
            {
                AnsiConsole.MarkupLine("[red]Nothing selected to run.[/]");
                continue;
            }

            ShowSummary(profile, resolved);

            if (!AnsiConsole.Confirm($"Run these steps against [cyan]{profile.OldDatabase}[/] on [cyan]{profile.OldDataSource}[/]?", defaultValue: true))
                continue;

            // This check ignores the authentication mode and defaults to No, so an empty password
            // stops the run unless the operator explicitly accepts.
            if (profile.OldPassword.Length == 0 && !AnsiConsole.Confirm(
                    "[yellow]No saved old-database password — the import will rely on OLD_MYSQL_PASSWORD and fail without it. Run anyway?[/]",
                    defaultValue: false))
                continue;

            await ExecuteWithProgress(profile, resolved, ct);

            if (!AnsiConsole.Confirm("[green]Run again?[/]", defaultValue: false))
                return;
        }
    }

    /// <summary>
    /// Executes the steps under an overall progress bar (the live stage window) so the operator sees
    /// how far along the run is. Extras are applied after the base import + rebuild (they depend on
    /// it); the copy-back is never part of this set.
    /// </summary>
    private static async Task ExecuteWithProgress(MigrationProfile profile, List<string> resolved, CancellationToken ct)
    {
        // Identify the base import and the rebuild so extras can be sequenced after them.
        var allStages = MigrationStages.Build(StageTransfer.AllNames);
        // Stage flags from the full stage list decide which of the resolved names count as base or
        // rebuild; everything else is treated as an extra.
        var baseSet = new HashSet<string>(allStages.Where(s => s.IsBase).Select(s => s.Name!));
        var rebuildSet = new HashSet<string>(allStages.Where(s => s.IsRebuild).Select(s => s.Name!));

        // Order: base → rebuild → extras.
        var ordered = new List<string>(resolved.Where(n => baseSet.Contains(n) || rebuildSet.Contains(n)));
        // If every resolved name is base or rebuild, the caller's list is used as is. The AddRange
        // below then adds nothing because every name is already present.
        if (ordered.Count == resolved.Count)
            ordered = resolved; // fast path: already in a sane order
        ordered.AddRange(resolved.Where(n => !ordered.Contains(n)));

        int total = ordered.Count;
        int done = 0;
        var results = new List<StageResult>();

        AnsiConsole.WriteLine();
        AnsiConsole.MarkupLine($"[grey]Running {total} step(s)…[/]");

        await AnsiConsole.Progress()
            .AutoClear(false)
            .Columns(new ProgressColumn[] { new SpinnerColumn(), new TaskDescriptionColumn(), new ProgressBarColumn(), new PercentageColumn() })
            .StartAsync(async ctx =>
            {
                // Math.Max keeps the bar's maximum at least 1; its scale is the number of resolved
                // names, not the number of stages.
                var task = ctx.AddTask($"[green]{total}[/] step(s)", maxValue: Math.Max(total, 1));

                // Phase 1: base import + rebuild, through the runner (it handles resume + # checkpoints).
                var plan = MigrationStages.Build(ordered);
                var runner = new MigrationRunner(profile);
                // Titles are escaped because Spectre would parse any square brackets in them as
                // markup.
                runner.OnStarted += (s, _, _) => task.Description = $"[yellow]{Markup.Escape(s.Title)}[/]";
                runner.OnFinished += (s, res, _, _) =>
                {
                    done++;
                    task.Value = done;
                    // Any status other than the three listed, including ones added later, is shown
                    // as FAILED.
                    task.Description = $"[yellow]{Markup.Escape(s.Title)}[/] — " + res.Status switch
                    {
                        StageStatus.Completed => "[green]done[/]",
                        StageStatus.Skipped => "[grey]skipped[/]",
                        StageStatus.DryRun => "[grey]dry-run[/]",
                        _ => "[red]FAILED[/]",
                    };
                };

                // The runner only receives base and rebuild stages here, so extras never run
                // before the import they depend on.
                var phase1 = plan.Where(s => baseSet.Contains(s.Name!) || rebuildSet.Contains(s.Name!)).ToList();
                var phase1Results = await runner.ExecuteAsync(phase1, ct);
                results.AddRange(phase1Results);

                // Phase 2: extras, each running importable stages first then exportable stages.
                foreach (var name in ordered.Where(n => !baseSet.Contains(n) && !rebuildSet.Contains(n)))
                {
                    // Each extra gets its own plan. Only stages of kind Dotnet or MySqlExport are
                    // picked from it; stages of any other kind are not run here.
                    var subPlan = MigrationStages.Build(new[] { name });
                    var importable = subPlan.Where(s => s.Kind == StageKind.Dotnet).ToList();
                    var exportable = subPlan.Where(s => s.Kind == StageKind.MySqlExport).ToList();

                    if (importable.Count > 0)
                    {
                        foreach (var s in importable) task.Description = $"[yellow]{Markup.Escape(s.Title)}[/]";
                        results.AddRange(await runner.ExecuteAsync(importable, ct));
                        // The bar moves once per group here. The first runner's OnFinished handler
                        // also fires for these stages, so progress can pass the name count.
                        done++;
                        task.Value = done;
                    }
                    if (exportable.Count > 0)
                    {
                        foreach (var s in exportable) task.Description = $"[yellow]{Markup.Escape(s.Title)}[/]";
                        // Exports use a fresh runner with no handlers attached, which is why the
                        // description and value are updated by hand around it.
                        var exportRunner = new MigrationRunner(profile);
                        results.AddRange(await exportRunner.ExecuteAsync(exportable, ct));
                        done++;
                        task.Value = done;
                    }
                }
            });

        // Called after the progress display has finished, so the summary covers results from both
        // phases.
        MigrationSummary.Print(results);
    }

    private static void ConnectionSetup(MigrationProfile profile, MigrationProfile? previous)
    {
        AnsiConsole.MarkupLine("[bold cyan]Source database[/]");
        // The default is the previous pass's answer when there is one, otherwise the profile's
        // current value.
        profile.OldDataSource = AnsiConsole.Ask(
            CurrentPrompt("Old server / instance", profile.OldDataSource, previous?.OldDataSource),
            previous?.OldDataSource ?? profile.OldDataSource);

        var integrated = AnsiConsole.Prompt(
            new SelectionPrompt<bool>()
                .Title(CurrentPrompt("Authentication", IntegratedLabel(profile.OldIntegratedSecurity), previous == null ? null : IntegratedLabel(previous.OldIntegratedSecurity)))
                .AddChoices(new[] { true, false })
                .UseConverter(w => w ? "Windows login (this PC's user)" : "SQL login (user name + password)"));

        // Switching authentication mode clears the user name, so a SQL login never starts from a
        // user left over from another mode.
        if (integrated != profile.OldIntegratedSecurity)
            profile.OldUser = "";         // user is ignored for a Windows login, so clear any stale one
        profile.OldIntegratedSecurity = integrated;
        if (!integrated)
        {
            profile.OldUser = AnsiConsole.Ask(CurrentPrompt("User name", profile.OldUser, previous?.OldUser), previous?.OldUser ?? profile.OldUser);
            // Input is masked. A blank entry leaves the stored password alone, so a rerun does not
            // force it to be typed again.
            var password = AnsiConsole.Prompt(new TextPrompt<string>(CurrentPrompt("Password (blank = unchanged / keep the saved one)", "", previous == null ? null : "★kept"))
                .AllowEmpty().Secret());
            // Setting the password only when something was typed is what keeps the saved password
            // on a blank entry.
            if (password.Length > 0)
                profile.OldPassword = password;
        }
    }

    private static async Task SelectionSetup(MigrationProfile profile, MigrationProfile? previous, CancellationToken ct)
    {
        AnsiConsole.MarkupLine("[bold cyan]Database[/]");
        // The list comes from the master database, so it works before any FiscalApp database has
        // been chosen.
        var dbs = await LoadDatabasesAsync(profile);
        if (dbs.Count == 0)
        {
            AnsiConsole.MarkupLine("[red]Could not list databases — check the source server and credentials.[/]");
            // This throws instead of restarting, so a bad server or credential ends RunAsync
            // rather than looping.
            throw new InvalidOperationException("No databases found on the source server.");
        }

        // OrderBy on a bool sorts false first, so the current database heads the list. The stable
        // sort keeps the others in name order; for example, with current "B" and list A, B, C, the
        // order becomes B, A, C.
        profile.OldDatabase = AnsiConsole.Prompt(new SelectionPrompt<string>()
            .Title(CurrentPrompt("FiscalApp database", profile.OldDatabase, previous?.OldDatabase))
            .PageSize(15).AddChoices(dbs.OrderBy(d => d != profile.OldDatabase)).UseConverter(d => Markup.Escape(d)));

        AnsiConsole.MarkupLine("[bold cyan]Company[/]");
        // This must come after OldDatabase is assigned above, because the connection here passes
        // null instead of naming a database.
        var companies = await LoadCompaniesAsync(profile);
        var chosen = AnsiConsole.Prompt(new SelectionPrompt<NamedId>()
            .Title(CurrentPrompt("Source company (the company to migrate) — the others stay put", Lbl(profile.SourceCompanyId, companies), previous == null ? null : Lbl(previous.SourceCompanyId, companies)))
            .PageSize(15).AddChoices(companies.OrderBy(c => c.Id != profile.SourceCompanyId)).UseConverter(c => Markup.Escape($"{c.Name} (#{c.Id})")));
        profile.SourceCompanyId = chosen.Id;
        // Target and source are forced equal on every pass, whatever the profile file held.
        profile.TargetCompanyId = profile.SourceCompanyId;   // migrate in place, always
    }

    /// <summary>Lists the databases on the source (user databases only).</summary>
    private static async Task<List<string>> LoadDatabasesAsync(MigrationProfile profile)
    {
        await using var cn = new SqlConnection(profile.BuildOldConnectionString("master"));
        await cn.OpenAsync();
        // Ids 1 to 4 are SQL Server's system databases, and state 0 is ONLINE, so only user
        // databases that can be opened are listed.
        var dbs = await cn.QueryAsync<string>(
            "SELECT name FROM sys.databases WHERE database_id > 4 AND state = 0 ORDER BY name");
        return dbs.ToList();
    }

    /// <summary>Lists the companies in the (now selected) source database.</summary>
    private static async Task<List<NamedId>> LoadCompaniesAsync(MigrationProfile profile)
    {
        await using var cn = new SqlConnection(profile.BuildOldConnectionString(null));
        await cn.OpenAsync();
        var rows = await cn.QueryAsync<NamedId>(
            "SELECT CompanyId AS Id, CompanyName AS Name FROM TblCompany ORDER BY CompanyName");
        return rows.ToList();
    }

    /// <summary>
    /// A null value is labelled as a SQL login.
    /// </summary>
    private static string IntegratedLabel(bool? value) => value is true ? "Windows (trusted)" : "SQL login";

    /// <summary>An Ask prompt, label showing the current value (and ★ when it equals the previous answer).</summary>
    private static string CurrentPrompt(string label, string? current, string? previous)
        => current is null ? $"[bold]{label}[/]:" : $"[bold]{label}[/] (current: {current}{(Same(current, previous) ? " ★" : "")}):";

    /// <summary>
    /// A null previous value never counts as a match, so first-pass prompts carry no star.
    /// </summary>
    private static bool Same(string? current, string? previous)
        => previous is not null && previous == current;

    private static void ShowSummary(MigrationProfile profile, List<string> resolved)
    {
        AnsiConsole.Write(new Rule("[bold white]Migration summary[/]").RuleStyle("cyan1").LeftJustified());
        // The plan is rebuilt from the resolved names only for display; its Export.Database is
        // shown as the scratch target.
        var plan = MigrationStages.Build(resolved);
        var grid = new Grid().AddColumn(new GridColumn().NoWrap()).AddColumn(new GridColumn().NoWrap());
        grid.AddRow($"[grey]Source:[/]   [cyan]{profile.OldDatabase}[/] @ [cyan]{profile.OldDataSource}[/]",
                    $" company [cyan]#{profile.SourceCompanyId}[/]  →  scratch [cyan]{plan.Export.Database}[/]");
        AnsiConsole.Write(new Padder(grid).Padding(2, 1));

        var table = new Table().RoundedBorder().BorderColor(Color.Grey37).Expand().AddColumn("#")
            .AddColumn(new TableColumn("Step").Width(22)).AddColumn(new TableColumn("What it does").Width(56)).AddColumn("DB");
        int i = 1;
        // Row numbers come from each step's own Number, not from a local counter.
        foreach (var s in plan.Steps)
            table.AddRow(s.Number.ToString(), Markup.Escape(s.Title), Markup.Escape(s.Description), s.Database);
        AnsiConsole.Write(table);
    }

    /// <summary>Resolves the label for a previous-run company id using the already-loaded list.</summary>
    private static string? Lbl(int id, IEnumerable<NamedId>? companies = null)
    {
        // When the id is not in the list, or no list is given, the label falls back to just "#id".
        try
        {
            var company = (companies ?? Enumerable.Empty<NamedId>()).FirstOrDefault(c => c.Id == id);
            return company is not null ? $"{company.Name} (#{id})" : $"#{id}";
        }
        catch
        {
            return $"#{id}";
        }
    }
}
