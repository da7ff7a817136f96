/*
 * Shows the operator an old trial-balance snapshot as a console table, writes the same snapshot to
 * a CSV report, and runs the opening-stock stage. OpeningStockAsync checks the new company, asks
 * for the closing and opening dates, reads old stock, and asks which FiscalApp warehouse each old
 * branch's stock goes to. It writes those choices onto the branch objects of the snapshot.
 * ShowOpeningStockSummary, both CSV reports and PostAsync all receive that same snapshot, so the
 * mapping must be complete before any of them runs. Posting happens only after a menu choice, an
 * optional confirmation to replace earlier adjustments, and typing POST.
 */
using FiscalMigrationTool.Config;
using Spectre.Console;
using System.Text;

namespace FiscalMigrationTool.Ui;

/// <summary>Walks the operator through the migration steps.</summary>
public static partial class ConsoleWizard
{
    /// <summary>The trial balance read from the old app, as a table.</summary>
    private static void ShowAccountBalanceSummary(FiscalMigrationTool.OpeningBalances.AccountBalanceSnapshot s)
    {
        // Builds one row per account group with its account count and debit and credit totals, and
        // marks whether that group goes into the voucher.
        Table table = new Table().Border(TableBorder.Rounded)
            .AddColumn($"Old closing balances on {s.ClosingDate:dd-MMM-yyyy}")
            .AddColumn(new TableColumn("Accounts").RightAligned())
            .AddColumn(new TableColumn("Debit").RightAligned())
            .AddColumn(new TableColumn("Credit").RightAligned())
            .AddColumn("In the voucher?");
        // The local function adds rows to the table above. ToList runs the group filter once, so
        // the count and both sums read the same materialised rows.
        void Line(string what, IEnumerable<FiscalMigrationTool.OpeningBalances.AccountBalance> rows, string mark)
        {
            var list = rows.ToList();
            table.AddRow(what, list.Count.ToString("N0"), Money(list.Sum(r => r.Debit)), Money(list.Sum(r => r.Credit)), mark);
        }
        FiscalMigrationTool.OpeningBalances.AccountBalanceGroup general = FiscalMigrationTool.OpeningBalances.AccountBalanceGroup.General, pl = FiscalMigrationTool.OpeningBalances.AccountBalanceGroup.ProfitAndLoss;
        Line("General (balance sheet) accounts", s.Rows.Where(r => r.Group == general), "[green]Yes[/]");
        Line("Income / expense accounts", s.Rows.Where(r => r.Group == pl),
            s.IncludeProfitAndLoss ? "[green]Yes[/]" : "[grey]No — net goes to Opening Balance Equity[/]");
        Line("Receivables / payables", s.Rows.Where(r => r.Group == FiscalMigrationTool.OpeningBalances.AccountBalanceGroup.CustomerVendor), "[grey]No — customer / vendor opening balances[/]");
        Line("Stock account", s.Rows.Where(r => r.Group == FiscalMigrationTool.OpeningBalances.AccountBalanceGroup.Inventory), "[grey]No — opening stock[/]");
        Line("Non-posting accounts", s.Rows.Where(r => r.Group == FiscalMigrationTool.OpeningBalances.AccountBalanceGroup.NonPosting), "[grey]No[/]");
        // The last row sums every row in the snapshot, whatever its group, and leaves the voucher
        // column blank.
        Line("[bold]Whole old trial balance[/]", s.Rows, "");
        AnsiConsole.Write(table);

        var ready = s.Ready.ToList();
        // Rows are ready or not ready by their own Ready flag. The ready list comes from the
        // snapshot's Ready collection, and the not-ready list from filtering Rows.
        var notReady = s.Rows.Where(r => !r.Ready).ToList();
        decimal balancing = s.BalancingAmount;
        AnsiConsole.MarkupLine($"[green]Ready to post:[/] {ready.Count:N0} account(s) — debit {Money(ready.Sum(r => r.Debit))}, credit {Money(ready.Sum(r => r.Credit))}");
        // The balancing amount is shown unsigned, with a side label: zero or positive reads as Dr,
        // negative as Cr. For example, -250 is shown as 250 Cr.
        AnsiConsole.MarkupLine($"Balancing line on Opening Balance Equity ({Markup.Escape(s.EquityAccount ?? "not set")}): [bold]{Money(Math.Abs(balancing))} {(balancing >= 0 ? "Dr" : "Cr")}[/]");
        int bookMismatch = s.Rows.Count(r => r.LedgerMismatch);
        if (bookMismatch > 0) AnsiConsole.MarkupLine($"[yellow]{bookMismatch:N0} account(s) where the old ledger book disagrees with the old balance table — see the report.[/]");

        if (notReady.Count > 0)
        {
            // The table lists at most the first 10 rows that cannot be posted. Its title still
            // gives the full count.
            Table problems = new Table().Border(TableBorder.Simple).Title($"[yellow]Cannot post[/] ({notReady.Count:N0}, first 10)")
                .AddColumn("Account").AddColumn(new TableColumn("Dr − Cr").RightAligned()).AddColumn("Reason");
            foreach (var r in notReady.Take(10))
                problems.AddRow(Markup.Escape(r.AccNumber + " " + r.AccName), Money(r.DrMinusCr), Markup.Escape(r.Problem!));
            AnsiConsole.Write(problems);
            AnsiConsole.MarkupLine("[yellow]These balances are left out of the voucher, so they end up in Opening Balance Equity. Fix them and run again, or enter them by hand in FiscalApp.[/]");
        }
        if (s.ExistingVoucher is { } existing)
            AnsiConsole.MarkupLine($"[yellow]An earlier run posted journal voucher {Markup.Escape(existing.VchNo!)} ({existing.Date:dd-MMM-yyyy}). Posting again replaces it.[/]");
    }

    /// <summary>
    /// The CSV has a header line with both dates and the result text, or "PREVIEW - nothing saved"
    /// when result is null. Then comes a column header, one line per row sorted by group and then
    /// account number, and a final balancing line.
    /// </summary>
    internal static void WriteAccountBalanceCsv(string path, FiscalMigrationTool.OpeningBalances.AccountBalanceSnapshot s, DateTime opening, string? result)
    {
        // Amounts use the invariant culture with two decimals, so the decimal separator is always
        // a point and never clashes with the comma between columns. Null becomes an empty cell.
        static string D(decimal? v) => v?.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) ?? "";
        var sb = new StringBuilder();
        sb.AppendLine($"Old closing date,{s.ClosingDate:yyyy-MM-dd},FiscalApp opening date,{opening:yyyy-MM-dd},{Csv(result ?? "PREVIEW - nothing saved")}");
        sb.AppendLine("Old account no.,Old account name,Type,Group,Debit,Credit,Old ledger book Dr-Cr (if different),FiscalApp account,Status");
        foreach (var r in s.Rows.OrderBy(r => r.Group).ThenBy(r => r.AccNumber))
            sb.AppendLine(string.Join(",", Csv(r.AccNumber), Csv(r.AccName), Csv(r.TypeName), r.Group, D(r.Debit), D(r.Credit), D(r.LedgerDrMinusCr), Csv(r.NewAccount), Csv(r.Problem ?? (r.DrMinusCr == 0 ? "Zero" : "In the voucher"))));
        decimal b = s.BalancingAmount;
        // A positive balancing amount goes in the Debit column and a negative one in Credit, as a
        // positive number. For example, b = -120.5 gives Debit 0.00 and Credit 120.50.
        sb.AppendLine(string.Join(",", "", Csv("Balancing amount"), "", "", D(b > 0 ? b : 0), D(b < 0 ? -b : 0), "", Csv(s.EquityAccount), Csv("Opening Balance Equity")));
        // UTF8Encoding(true) writes a byte order mark, which lets Excel recognise the file as
        // UTF-8.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
    }

    private static async Task OpeningStockAsync(MigrationProfile p)
    {
        ShowBanner();
        AnsiConsole.Write(new Rule("[bold]Opening stock[/] — from the old app's closing stock of items").LeftJustified());
        AnsiConsole.MarkupLine("[grey]Each item's closing quantity in every old branch, valued at the old average cost, becomes opening " +
            "stock in FiscalApp: one posted inventory adjustment (Opening Balance) per warehouse, against Opening Balance Equity. The old app keeps " +
            "stock per branch, so you choose the FiscalApp warehouse for each old branch. Run the Items stage first. You see a preview first; " +
            "nothing is saved until you confirm.[/]\n");
        var migrator = new OpeningBalances.OpeningStockMigrator(p);

        var ready = await WithSpinner("Checking FiscalApp...", () => migrator.CheckNewCompanyAsync());
        // Either tuple member being set stops the stage. The message shown is Item2 if present,
        // otherwise Item1.
        if (ready.Item2 != null || ready.Item1 != null)
        {
            ShowError("FiscalApp is not ready for opening stock", ready.Item2 ?? ready.Item1!);
            Pause();
            return;
        }

        DateTime closing = AskDate("Closing date in the old app (stock at the end of this day):", DateTime.Today);
        // The opening date defaults to the day after the closing date.
        DateTime opening = AskDate("Opening stock date in FiscalApp:", closing.AddDays(1), closing);
        var read = await WithSpinner("Reading stock from both databases (this can take a minute)...", () => migrator.ReadAsync(closing));
        if (read.Item2 != null)
        {
            ShowError("Could not read the stock", read.Item2);
            Pause();
            return;
        }
        var snap = read.Item1!;
        // A snapshot with no branches means there is no stock to move, so the stage ends before
        // any warehouse is read.
        if (snap.Branches.Count == 0)
        {
            AnsiConsole.MarkupLine($"[yellow]The old app has no stock on {closing:dd-MMM-yyyy}.[/]");
            Pause();
            return;
        }

        var warehouses = await WithSpinner("Reading FiscalApp warehouses...", () => migrator.ReadWarehousesAsync());
        // The || short-circuits, so Item1.Count is only read when no error message came back.
        if (warehouses.Item2 != null || warehouses.Item1.Count == 0)
        {
            ShowError("No warehouse", warehouses.Item2 ?? "The new company has no active warehouse.");
            Pause();
            return;
        }
        AnsiConsole.MarkupLine("\n[bold]Where does each old branch's stock go?[/]");
        foreach (var b in snap.Branches)
        {
            int items = snap.Rows.Count(r => r.OldBranchId == b.OldBranchId && r.Qty > 0);
            // Ordering by the boolean descending puts warehouses whose Item4 matches the old
            // branch name first, trimmed and case-insensitive. LINQ's stable sort keeps the rest
            // in their original order. For example, branch "Main" with warehouses "Store" and
            // "main " lists "main " first.
            var matching = warehouses.Item1.OrderByDescending(w => string.Equals(w.Item4?.Trim(), b.OldBranch, StringComparison.OrdinalIgnoreCase)).ToList();
            // With exactly one warehouse, it is used without asking.
            var pick = warehouses.Item1.Count == 1 ? matching[0]
                : Choose($"Old branch [bold]{Markup.Escape(b.OldBranch)}[/] ({items:N0} item(s) in stock) → FiscalApp warehouse:",
                    matching, w => Markup.Escape(w.Item2), matching.Count > 8);
            // These values are written onto the snapshot's branch object. The summary, both
            // reports and PostAsync later read the warehouse from here.
            b.WarehouseId = pick.Item1;
            b.Warehouse = pick.Item2;
            b.WarehouseBranchId = pick.Item3;
            AnsiConsole.MarkupLine($"  {Markup.Escape(b.OldBranch)} → [bold]{Markup.Escape(pick.Item2)}[/]");
        }
        AnsiConsole.WriteLine();
        ShowOpeningStockSummary(snap);

        // One timestamp names both the preview and the result file, so the two files of a run sort
        // together.
        DateTime run = DateTime.Now;
        string stamp = run.ToString("yyyyMMdd-HHmmss");
        Directory.CreateDirectory(AppFolder("reports"));
        string preview = Path.Combine(AppFolder("reports"), MigrationProfile.SafeFileName(p.CustomerName) + "_" + stamp + "_opening-stock-preview.csv");
        WriteOpeningStockCsv(preview, snap, opening, null);
        AnsiConsole.MarkupLine("Preview with every item (opens in Excel): [link]" + Markup.Escape(preview) + "[/]\n");

        // Only ready rows with a positive quantity are posted. If none exist, the menu leaves out
        // the post option.
        var ready2 = snap.Ready.Where(r => r.Qty > 0).ToList();
        // Opening the preview returns to the menu. Choosing to post is the only way out of the
        // loop that continues the stage.
        while (true)
        {
            string choice = Choose("What now?", ready2.Count > 0
                ? new[] { "Post the opening stock now", "Open the preview in Excel", "Back (nothing saved)" }
                : new[] { "Open the preview in Excel", "Back (nothing saved)" }, c => c, false);
            if (choice == "Back (nothing saved)") return;
            if (choice == "Open the preview in Excel") { OpenInShell(preview); continue; }
            break;
        }

        bool replace = false;
        // Earlier adjustments are replaced only on explicit consent. Declining ends the stage, and
        // replace is passed on to PostAsync.
        if (snap.ExistingAdjustments.Count > 0)
        {
            AnsiConsole.MarkupLine("[yellow]Opening stock from an earlier run is still posted: " +
                Markup.Escape(string.Join(", ", snap.ExistingAdjustments.Select(e => $"{e.Number} ({e.Warehouse}, {e.Date:dd-MMM-yyyy})"))) + ".[/]");
            if (!AnsiConsole.Confirm("Cancel it and post the new opening stock in its place?", false))
            {
                AnsiConsole.MarkupLine("[grey]Cancelled — nothing saved.[/]");
                Pause();
                return;
            }
            replace = true;
        }

        // Rows are grouped by the warehouse name of their old branch, so two branches sent to the
        // same warehouse share one line. Each line counts distinct new items and sums value.
        string byWhat = string.Join("\n", ready2.GroupBy(r => snap.Branches.First(b => b.OldBranchId == r.OldBranchId).Warehouse)
            .Select(g => $"  {Markup.Escape(g.Key ?? "")}: {g.Select(r => r.NewItemId).Distinct().Count():N0} item(s), value [bold]{g.Sum(r => r.Value):N2}[/]"));
        AnsiConsole.Write(new Panel(new Markup(
            $"Opening stock dated [bold]{opening:dd-MMM-yyyy}[/] in [bold]{Markup.Escape(p.NewDatabase)}[/] on {Markup.Escape(p.NewServer)}, " +
            $"one inventory adjustment per warehouse:\n{byWhat}\n" +
            $"  Total value [bold]{ready2.Sum(r => r.Value):N2}[/] — Dr stock / Cr Opening Balance Equity ({Markup.Escape(snap.EquityAccount ?? "")})" +
            (replace ? "\n\nThe earlier opening stock (" + Markup.Escape(string.Join(", ", snap.ExistingAdjustments.Select(e => e.Number))) + ") is cancelled first." : "")))
            .Header("[red]Post opening stock[/]").Border(BoxBorder.Double));
        // Only the word POST, trimmed and in any letter case, continues. An empty answer or any
        // other text cancels.
        if (!AnsiConsole.Prompt(new TextPrompt<string>("Type [bold]POST[/] to start, or press Enter to cancel:").AllowEmpty())
            .Trim().Equals("POST", StringComparison.OrdinalIgnoreCase))
        {
            AnsiConsole.MarkupLine("[grey]Cancelled — nothing saved.[/]");
            Pause();
            return;
        }

        List<string>? numbers = null;
        string? error = null;
        try
        {
            // PostAsync returns the numbers of the adjustments it posted. Any exception is kept as
            // a message, so the result report below is still written.
            numbers = await AnsiConsole.Status().Spinner(Spinner.Known.Dots)
                .StartAsync("Posting the opening stock...", _ => migrator.PostAsync(snap, opening, replace));
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }
        // The result file name ends in POSTED or FAILED, depending on whether an error was caught.
        string result = Path.Combine(AppFolder("reports"), $"{MigrationProfile.SafeFileName(p.CustomerName)}_{stamp}_opening-stock-" + (error == null ? "POSTED" : "FAILED") + ".csv");
        // The report's result cell holds the posted numbers joined by spaces, or the error
        // message.
        WriteOpeningStockCsv(result, snap, opening, error == null ? string.Join(" ", numbers ?? new List<string>()) : error);
        if (error != null)
            ShowError("The opening stock was not posted", error + "\n\nCommon causes: the user's rights for inventory adjustments, or the books closing date in FiscalApp.");
        else
            AnsiConsole.MarkupLine("[green]Posted " + Markup.Escape(string.Join(", ", numbers!)) + ".[/] Compare FiscalApp's stock report with the old app's on the closing date.");
        AnsiConsole.MarkupLine("Report: [link]" + Markup.Escape(result) + "[/]");
        // Opening the report defaults to yes when posting failed and no when it succeeded.
        if (AnsiConsole.Confirm("Open the report now?", error != null)) OpenInShell(result);
    }
}
