/*
 * Shows client opening balances as console summary tables and a CSV reconciliation list, and runs
 * the interactive flow that posts general account opening balances as one journal voucher. In that
 * flow the migrator is used in a fixed order: CheckNewCompanyAsync must report nothing, then
 * ReadAsync builds a snapshot, and PostAsync later posts that same snapshot. Each step that
 * reports an error shows it and returns before anything is saved. A preview CSV is written before
 * any question is asked, and a result CSV is written after the posting attempt, whether it
 * succeeded or failed.
 */
using Dapper;
using FiscalMigrationTool.Config;
using FiscalMigrationTool.OpeningBalances;
using MySqlConnector;
using Spectre.Console;
using System.Globalization;
using System.Text;

namespace FiscalMigrationTool.Ui;

/// <summary>
/// Opening balances menu: customer/vendor opening balances and general account
/// opening balances (one balanced posted journal voucher on the opening date).
/// </summary>
public static partial class ConsoleWizard
{
    /// <summary>
    /// The customers and vendors flags decide which columns exist, and rows are split between the
    /// two columns by IsCustomer.
    /// </summary>
    static void ShowBalanceSummary(ClientBalanceSnapshot s, bool customers, bool vendors)
    {
        var table = new Table().Border(TableBorder.Rounded)
            .AddColumn($"Closing balances on {s.ClosingDate:dd-MMM-yyyy}");
        if (customers) table.AddColumn(new TableColumn("Customers").RightAligned());
        if (vendors) table.AddColumn(new TableColumn("Vendors").RightAligned());

        // Adds one table row: the label, then one cell for each enabled column, so every row has
        // exactly as many cells as the table has columns. The first row of the table is its
        // header.
        void each(string label, Func<IEnumerable<ClientBalance>, string> forCustomers, Func<IEnumerable<ClientBalance>, string> forVendors)
        {
            var cells = new List<string> { label };
            if (customers) cells.Add(forCustomers(s.Rows.Where(r => r.IsCustomer)));
            if (vendors) cells.Add(forVendors(s.Rows.Where(r => !r.IsCustomer)));
            table.AddRow(cells.ToArray());
        }

        each("Clients with a balance", l => l.Count().ToString("N0"), l => l.Count().ToString("N0"));
        // Positive balances are summed here and negative ones on the next row, so their total
        // equals the net row; for example, balances 100, -30 and 50 give owed 150.00, advances
        // -30.00 and net 120.00.
        each("Owed (customer owes us / we owe vendor)", l => l.Where(r => r.Balance > 0).Sum(r => r.Balance).ToString("N2"), l => l.Where(r => r.Balance > 0).Sum(r => r.Balance).ToString("N2"));
        each("Advances (credit balances)", l => l.Where(r => r.Balance < 0).Sum(r => r.Balance).ToString("N2"), l => l.Where(r => r.Balance < 0).Sum(r => r.Balance).ToString("N2"));
        each("[bold]Net of all clients[/]", l => l.Sum(r => r.Balance).ToString("N2"), l => l.Sum(r => r.Balance).ToString("N2"));
        // These rows ignore the filtered list and show snapshot totals, so the figure is the same
        // whatever rows the snapshot holds.
        each("Whole AR / AP account in the old app", _ => s.ReceivableAccountTotal.ToString("N2"), _ => s.PayableAccountTotal.ToString("N2"));
        each("Not linked to any client", _ => s.UnattachedAr.ToString("N2"), _ => s.UnattachedAp.ToString("N2"));
        each("[green]Ready to post[/]", l => l.Count(r => r.Ready).ToString("N0"), l => l.Count(r => r.Ready).ToString("N0"));
        // Rows with a problem are excluded, so a client that has a problem and also an existing
        // opening balance is counted only under Cannot post.
        each("Already have an opening balance (will be updated)", l => l.Count(r => r.Problem == null && r.ExistingOpeningBalance != null).ToString("N0"), l => l.Count(r => r.Problem == null && r.ExistingOpeningBalance != null).ToString("N0"));
        each("Cannot post (see report)", l => l.Count(r => r.Problem != null).ToString("N0"), l => l.Count(r => r.Problem != null).ToString("N0"));
        each("Old balance cache disagrees (check)", l => l.Count(r => r.CacheDisagrees).ToString("N0"), l => l.Count(r => r.CacheDisagrees).ToString("N0"));
        AnsiConsole.Write(table);

        // Only the first ten rows with a problem, in snapshot order, are shown here; the CSV lists
        // all of them.
        var problems = s.Rows.Where(r => r.Problem != null).Take(10).ToList();
        if (problems.Count > 0)
        {
            var t2 = new Table().Border(TableBorder.Simple)
                .Title("[yellow]Cannot post[/] (first 10)")
                .AddColumn("Client").AddColumn(new TableColumn("Balance").RightAligned()).AddColumn("Reason");
            foreach (var r in problems)
                t2.AddRow(Markup.Escape(r.ClientCode + " " + r.ClientName), r.Balance.ToString("N2"), Markup.Escape(r.Problem!));
            AnsiConsole.Write(t2);
        }
        if (s.ExistingWithoutOldBalance.Count > 0)
            AnsiConsole.MarkupLine($"[yellow]{s.ExistingWithoutOldBalance.Count:N0} client(s) already have an opening balance in FiscalApp but no balance in the old app. " +
                                   "They are not changed — cancel them in FiscalApp if they are wrong (listed in the report).[/]");
        AnsiConsole.MarkupLine("[grey]\"Not linked to any client\" is AR/AP posted in the old app without a customer/vendor (for example journal vouchers). " +
                               "It is not migrated here — move it with an account-balance journal in FiscalApp if needed.[/]");
    }

    /// <summary>The reconciliation list: one row per client, with the old balance, the new one and the voucher.</summary>
    internal static void WriteBalanceCsv(string path, ClientBalanceSnapshot s, DateTime closing, DateTime opening, bool posted)
    {
        // Uses the invariant culture with no thousands separator, so a value never contains a
        // comma that would split a CSV cell; null gives an empty cell.
        static string D(decimal? v) => v?.ToString("0.00", CultureInfo.InvariantCulture) ?? "";
        var sb = new StringBuilder();
        sb.AppendLine($"Old closing date,{closing:yyyy-MM-dd},FiscalApp opening date,{opening:yyyy-MM-dd},{(posted ? "POSTED" : "PREVIEW - nothing saved")}");
        sb.AppendLine("Type,Code,Name,Old balance,Old balance cache (if different),Current FiscalApp opening balance,Status,Voucher");
        // Ordering by the negated flag puts customers first, because false sorts before true, and
        // then sorts each group by name.
        foreach (var r in s.Rows.OrderBy(r => !r.IsCustomer).ThenBy(r => r.ClientName))
        {
            // Problem takes priority. After posting, the row's PostResult is used, or "Not posted"
            // if none is set. In a preview the status depends on whether an opening balance
            // already exists.
            var status = r.Problem ?? (posted ? r.PostResult ?? "Not posted" : r.ExistingOpeningBalance == null ? "Will be created" : "Will be updated");
            sb.AppendLine(string.Join(",",
                r.IsCustomer ? "Customer" : "Vendor", Csv(r.ClientCode), Csv(r.ClientName),
                D(r.Balance), D(r.CacheBalance), D(r.ExistingOpeningBalance), Csv(status), Csv(r.PostedVchNo)));
        }
        // Appends the clients that have a FiscalApp opening balance but no old balance, with a
        // blank code and an old balance of 0.00, so they also appear in the reconciliation.
        foreach (var (name, isCustomer, balance) in s.ExistingWithoutOldBalance)
            sb.AppendLine(string.Join(",",
                isCustomer ? "Customer" : "Vendor", "", Csv(name), "0.00", "", D(balance),
                Csv("Has a FiscalApp opening balance but no old balance - not changed"), ""));
        // UTF8Encoding(true) writes a byte order mark, which lets Excel read non-ASCII names
        // correctly.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
    }

    static async Task AccountBalancesAsync(MigrationProfile p)
    {
        ShowBanner();
        AnsiConsole.Write(new Rule("[bold]General account opening balances[/] — from the old app's closing balances").LeftJustified());
        AnsiConsole.MarkupLine("[grey]The closing balance of each general account in the old app (cash, bank, assets, liabilities, equity) becomes one posted "
                               + "journal voucher in FiscalApp, balanced against Opening Balance Equity. Customers and vendors (receivables / payables) and the stock account "
                               + "are not included — they have their own opening balances. You see a preview first; nothing is saved until you confirm.[/]\n");

        var closing = AskDate("Closing date in the old app (balances up to and including this day):", DateTime.Today, null);
        var opening = AskDate("Opening balance date in FiscalApp:", closing.AddDays(1), closing);
        // The flag is true only when the returned text exactly matches the second option, so
        // editing that option requires editing the comparison string as well.
        var pl = Choose("Include income and expense accounts?",
            new[] { "No — balance sheet accounts only (income / expense net goes to Opening Balance Equity)",
                    "Yes — also income, expense and cost of sales accounts (mid-year start)" }, c => c)
                 == "Yes — also income, expense and cost of sales accounts (mid-year start)";

        // WithSpinner returns the result together with an error message. The connection opened for
        // this query is disposed when the lambda ends.
        var (branches, branchError) = await WithSpinner("Reading branches...", async () =>
        {
            await using var cn = new MySqlConnection(p.BuildNewConnectionString());
            await cn.OpenAsync();
            return (await cn.QueryAsync<NamedId>("SELECT Id, Name FROM TblBranch ORDER BY Id")).ToList();
        });
        if (branchError != null || branches.Count == 0)
        {
            ShowError("No branch", branchError ?? "The new company has no branch.");
            Pause();
            return;
        }
        // With a single branch no question is asked. Unnamed branches are listed as # followed by
        // their Id.
        var branch = branches.Count == 1 ? branches[0]
            : Choose("Post the voucher into which branch?", branches, b => b.Name ?? $"#{b.Id}");

        var migrator = new AccountOpeningBalanceMigrator(p);
        // A non-null preference value is treated as the reason FiscalApp is not ready, so it stops
        // the flow just as a read error does.
        var (preference, prefError) = await WithSpinner("Checking FiscalApp preferences...", () => migrator.CheckNewCompanyAsync());
        if (prefError != null || preference != null)
        {
            ShowError("FiscalApp is not ready for opening balances", prefError ?? preference);
            Pause();
            return;
        }

        var (snap, error) = await WithSpinner("Reading balances from both databases...", () => migrator.ReadAsync(closing, pl));
        if (error != null)
        {
            ShowError("Could not read the balances", error);
            Pause();
            return;
        }
        ShowAccountBalanceSummary(snap);

        // The same stamp is used in the preview file name and the result file name, so the two
        // reports of one run sort together.
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        Directory.CreateDirectory(AppFolder("reports"));
        var file = Path.Combine(AppFolder("reports"), $"{MigrationProfile.SafeFileName(p.CustomerName)}_{stamp}_account-balances-preview.csv");
        // A null last argument marks the file as a preview; after posting, the error message or
        // the voucher number is passed instead.
        WriteAccountBalanceCsv(file, snap, opening, null);
        AnsiConsole.MarkupLine($"Preview with every account (opens in Excel): [link]{Markup.Escape(file)}[/]\n");

        // Accounts whose debit minus credit is zero are dropped. If none remain, the posting
        // option is not offered.
        var ready = snap.Ready.Where(r => r.DrMinusCr != 0m).ToList();
        // Opening the preview loops back to the same question; only choosing to post leaves the
        // loop with a break.
        while (true)
        {
            var answer = Choose("What now?",
                ready.Count > 0
                    ? new[] { "Post this journal voucher now", "Open the preview in Excel", "Back (nothing saved)" }
                    : new[] { "Open the preview in Excel", "Back (nothing saved)" }, c => c);
            if (answer == "Back (nothing saved)") return;
            if (answer == "Open the preview in Excel") { OpenInShell(file); continue; }
            break;
        }

        var replace = false;
        // A voucher left from an earlier run is replaced only after an explicit confirmation that
        // defaults to no, and replace then tells PostAsync to cancel it first.
        if (snap.ExistingVoucher is { } existing)
        {
            AnsiConsole.MarkupLine($"[yellow]Journal voucher {Markup.Escape(existing.VchNo)} dated {existing.Date:dd-MMM-yyyy} from an earlier run is still posted.[/]");
            if (!AnsiConsole.Confirm("Cancel it and post the new one in its place?", false))
            { AnsiConsole.MarkupLine("[grey]Cancelled — nothing saved.[/]"); Pause(); return; }
            replace = true;
        }

        // The sign picks the side, for example -1250 is shown as 1,250.00 Cr. The amount is shown
        // as an absolute value.
        var balancing = snap.BalancingAmount;
        var text =
            $"One journal voucher dated [bold]{opening:dd-MMM-yyyy}[/] in branch [bold]{Markup.Escape(branch.Name ?? "")}[/]\n" +
            $"in [bold]{Markup.Escape(p.NewDatabase)}[/] on {Markup.Escape(p.NewServer)}:\n" +
            $"  {ready.Count:N0} account line(s), debit [bold]{ready.Sum(r => r.Debit):N2}[/], credit [bold]{ready.Sum(r => r.Credit):N2}[/]\n" +
            $"  Opening Balance Equity ({Markup.Escape(snap.EquityAccount ?? "")}): [bold]{Math.Abs(balancing):N2} {(balancing >= 0 ? "Dr" : "Cr")}[/]" +
            (replace ? $"\n\nVoucher {Markup.Escape(snap.ExistingVoucher!.Value.VchNo)} is cancelled first." : "");
        AnsiConsole.Write(new Panel(new Markup(text)).Header("[red]Post account opening balances[/]").Border(BoxBorder.Double));

        // Input is trimmed and compared without regard to case, so " post " starts posting, while
        // an empty answer cancels.
        var typed = AnsiConsole.Prompt(new TextPrompt<string>("Type [bold]POST[/] to start, or press Enter to cancel:").AllowEmpty()).Trim();
        if (!typed.Equals("POST", StringComparison.OrdinalIgnoreCase))
        { AnsiConsole.MarkupLine("[grey]Cancelled — nothing saved.[/]"); Pause(); return; }

        string? vchNo = null, error2 = null;
        // An exception from posting is kept as error2 instead of being thrown, so a report is
        // still written and the user is told what went wrong.
        try
        {
            vchNo = await AnsiConsole.Status().Spinner(Spinner.Known.Dots)
                .StartAsync("Posting the journal voucher...", _ => migrator.PostAsync(snap, opening, (int)branch.Id, replace));
        }
        catch (Exception ex) { error2 = ex.Message; }

        // The file name ends in POSTED or FAILED, based only on whether posting threw.
        var report = Path.Combine(AppFolder("reports"), $"{MigrationProfile.SafeFileName(p.CustomerName)}_{stamp}_account-balances-{(error2 == null ? "POSTED" : "FAILED")}.csv");
        WriteAccountBalanceCsv(report, snap, opening, error2 ?? vchNo);
        if (error2 != null)
            ShowError("The voucher was not posted", error2 +
                                                    "\n\nCommon causes: the user's rights for journal vouchers, or the books closing date in FiscalApp.");
        else
            AnsiConsole.MarkupLine($"[green]Posted journal voucher {Markup.Escape(vchNo ?? "")}.[/] Compare FiscalApp's Trial Balance with the old app's on the closing date.");
        AnsiConsole.MarkupLine($"Report: [link]{Markup.Escape(report)}[/]");
        // Opening the report is suggested by default only when posting failed.
        if (AnsiConsole.Confirm("Open the report now?", error2 != null)) OpenInShell(report);
    }
}
