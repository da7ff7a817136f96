/*
 * Builds and sends one scheduled analysis e-mail. SendAsync first requires an active outgoing
 * account. It then narrows the schedule owner's current branch access to the branches the schedule
 * lists, and turns the frequency and the captured UTC offset into a date window through PeriodFor.
 * Six analysis queries run over that window against the previous period, and BuildHtml renders
 * their results through the Section, Table and formatting helpers. The subject is returned once
 * the send call completes.
 */
using System.Globalization;
using System.Net;
using System.Text;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.ReportRepo.AnalysisRepo;
using FiscalApp.Lib.Services;
using FiscalApp.Models.EmailModels;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.ReportModels;

namespace FiscalApp.Lib.Services;

/// Emails one saved-analysis schedule: it re-runs the period-over-period analysis for the
/// owning user's accessible branches over the schedule's window, and sends a readable summary.
/// This is a per-user, per-schedule report with a configurable frequency.
public class AnalysisSummaryEmailService : IAnalysisSummaryEmailService
{
    private readonly IAnalysisRepository _analysis;
    private readonly IUserBranchAccessRepository _branchAccess;
    private readonly ITenantEmailAccountRepository _accountRepo;
    private readonly ITenantCompanyRepository _companyRepo;
    private readonly IEmailSenderService _sender;
    private readonly IPreferenceRepository _preferences;

    public AnalysisSummaryEmailService(
        IAnalysisRepository analysis,
        IUserBranchAccessRepository branchAccess,
        ITenantEmailAccountRepository accountRepo,
        ITenantCompanyRepository companyRepo,
        IEmailSenderService sender,
        IPreferenceRepository preferences)
    {
        _preferences = preferences;
        _analysis = analysis;
        _branchAccess = branchAccess;
        _accountRepo = accountRepo;
        _companyRepo = companyRepo;
        _sender = sender;
    }

    /// Resolves a frequency + "today" (user-local) into the date window to analyse. Daily =
    /// yesterday; weekly = the Monday-Sunday week ended on or before today; monthly = the full
    /// calendar month ended on or before today.
    public static (DateTime from, DateTime to) PeriodFor(AnalysisEmailFrequency frequency, DateTime localToday)
    {
        // Any value other than Daily or Weekly takes the default branch and is treated as monthly.
        switch (frequency)
        {
            case AnalysisEmailFrequency.Daily:
                {
                    // Daily covers a single day, so from and to are the same date: the day before
                    // localToday.
                    var yesterday = localToday.AddDays(-1);
                    return (yesterday, yesterday);
                }
            case AnalysisEmailFrequency.Weekly:
                return LastWeek(localToday);
            default:
                {
                    // Any day of a month gives the first of that month. The window runs from one
                    // month before it to the day before it, so on the 1st itself the result is
                    // still the whole previous month.
                    var firstOfThisMonth = new DateTime(localToday.Year, localToday.Month, 1);
                    return (firstOfThisMonth.AddMonths(-1), firstOfThisMonth.AddDays(-1));
                }
        }
    }

    private static (DateTime from, DateTime to) LastWeek(DateTime today)
    {
        // Monday..Sunday week: 0=Monday .. 6=Sunday.
        int daysSinceMonday = ((int)today.DayOfWeek + 6) % 7;
        var thisMonday = today.AddDays(-daysSinceMonday);
        // The window is the seven days before this week's Monday. On a Wednesday that is the
        // Monday nine days back through the Sunday three days back. On a Sunday, the week ending
        // that day is not returned; the week ending seven days earlier is.
        return (thisMonday.AddDays(-7), thisMonday.AddDays(-1));
    }

    public async Task<string?> SendAsync(AnalysisEmailSchedule schedule, DateTime utcNow)
    {
        // Decrypted outgoing-mail settings; fails when the company has no active email account.
        var account = _accountRepo is TenantEmailAccountRepository concreteAccount
            ? await concreteAccount.GetWithDecryptedPasswordAsync()
            : null;
        // Only the concrete TenantEmailAccountRepository can supply the decrypted account. With
        // any other implementation, account stays null and this throws before any branch or
        // analysis query runs.
        if (account is null || !account.IsActive)
            throw new InvalidOperationException("No active email account is set up for this company.");

        // Re-evaluated here, not at save time: the owning user's branch access can change
        // between when they built this schedule and when it runs, so it's checked fresh on
        // every send.
        var branchIds = await _branchAccess.GetAccessibleBranchIdsAsync(schedule.UserIdAdd);
        // The schedule stores branches as comma-separated ids. Blanks are dropped, and entries
        // that are not positive integers become 0 and are discarded, so "3,,x,5" yields [3, 5].
        var configuredBranches = (schedule.BranchIds ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => int.TryParse(s, out var id) ? id : 0)
            .Where(id => id > 0).ToList();
        // An empty or unparsable list keeps every branch the user can currently reach. Otherwise
        // only ids that are both configured and still accessible survive: access [1,2,3] with
        // configured [3,5] leaves [3].
        if (configuredBranches.Any())
            branchIds = branchIds.Intersect(configuredBranches).ToList();
        // This covers both a user with no access at all and a schedule whose branches have all
        // been revoked.
        if (!branchIds.Any())
            throw new InvalidOperationException("The user who created this schedule has no access to its branches.");

        // Dates stored in this system are user-local, so "today" and the analysis window are
        // computed from utcNow shifted by the schedule's captured client UTC offset — never
        // host-local time.
        var localDate = (utcNow + TimeSpan.FromMinutes(schedule.UtcOffsetMinutes)).Date;
        // With utcNow at 22:30 and UtcOffsetMinutes 180, the shifted time is 01:30 the next day,
        // so a daily schedule reports on that UTC date itself.
        var (from, to) = PeriodFor(schedule.Frequency, localDate);

        var request = new AnalysisRequest
        {
            FromDate = from,
            ToDate = to,
            CompareMode = AnalysisCompareMode.PreviousPeriod,
            IncludeTax = schedule.IncludeTax,
        };

        var overview = await _analysis.GetOverviewAsync(request, branchIds);
        // The branch and salesperson breakdowns copy the base request through With and are capped
        // at 10 rows each.
        var branches = await _analysis.GetBreakdownAsync(With(request, AnalysisDimension.Branch, 10), branchIds);
        var people = await _analysis.GetBreakdownAsync(With(request, AnalysisDimension.Salesperson, 10), branchIds);
        var profit = await _analysis.GetProfitAsync(request, branchIds);
        // Receivables are aged in 30-day buckets and carry no tax flag. The branch list goes both
        // into the request and into the argument.
        var receivables = await _analysis.GetReceivablesAsync(new ReceivablesRequest
        {
            FromDate = from,
            ToDate = to,
            CompareMode = AnalysisCompareMode.PreviousPeriod,
            BranchIds = branchIds,
            AgingInterval = 30,
        }, branchIds);
        // Targets are read as monthly targets, whatever the schedule's frequency.
        var targets = await _analysis.GetTargetAchievementAsync(new TargetAchievementRequest
        {
            FromDate = from,
            ToDate = to,
            IncludeTax = schedule.IncludeTax,
            TargetType = SalesTargetType.Monthly,
        }, branchIds);

        var company = await _companyRepo.Get();
        // The name falls back from the registered name to the plain name, and to empty when no
        // company record comes back. When it is empty, the subject drops its trailing dash part.
        var companyName = company?.CompanyRegName ?? company?.Name ?? "";

        var subject = $"{schedule.Name}: {overview.Period.Label}" + (string.IsNullOrEmpty(companyName) ? "" : $" — {companyName}");
        // Wording and text direction follow the language preference of the schedule's creator, the
        // same user whose branch access was checked.
        var text = new EmailText(await _preferences.IsArabicForUserAsync(schedule.UserIdAdd));
        var body = BuildHtml(text, schedule, companyName, overview, branches, people, profit, receivables, targets);
        // The mail goes out with an empty attachment list. If the send throws, no subject is
        // returned.
        await _sender.SendAsync(account, schedule.Recipients, null, null, null, subject, body, new List<(string, byte[], string)>());
        return subject;
    }

    /// <summary>
    /// Copies the window, compare mode and tax flag into a new request and sets the dimension and
    /// row limit, leaving the caller's request untouched.
    /// </summary>
    private static AnalysisRequest With(AnalysisRequest r, AnalysisDimension dimension, int top) => new()
    {
        FromDate = r.FromDate,
        ToDate = r.ToDate,
        CompareMode = r.CompareMode,
        IncludeTax = r.IncludeTax,
        Dimension = dimension,
        Top = top,
    };

    // Inline styles. RTL is inherited via the top-level <div dir> in BuildHtml.
    private const string Muted = "color:#64748b;";
    private const string Cell = "padding:6px 10px;border-bottom:1px solid #e2e8f0;";
    private const string Green = "#15803d";
    private const string Red = "#b91c1c";

    /// <summary>
    /// Encodes text for HTML and treats null as empty. Data-supplied names and the translated
    /// headings pass through here before they enter the markup.
    /// </summary>
    private static string E(string? s) => WebUtility.HtmlEncode(s ?? "");
    /// <summary>
    /// Amounts use invariant grouping with two decimals whatever the mail language, so 1234.5
    /// becomes "1,234.50".
    /// </summary>
    private static string N(decimal v) => v.ToString("N2", CultureInfo.InvariantCulture);
    private static string N0(decimal v) => v.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Gives the percentage change against the size of the previous value, rounded to one decimal.
    /// It is null when there is no previous value or it is zero. For example, 120 against 100 gives
    /// 20.0, and -25 against -50 gives 50.0, because dividing by the absolute value keeps a gain
    /// from a negative base positive.
    /// </summary>
    private static decimal? Change(decimal current, decimal? previous)
        => previous is null || previous == 0 ? null : Math.Round((current - previous.Value) / Math.Abs(previous.Value) * 100m, 1);

    private static string ChangeHtml(decimal? change, bool upIsGood = true)
    {
        if (change is null) return "<span style=\"color:#64748b;\">—</span>";
        // A rise counts as good when upIsGood is true, and a fall counts as good otherwise. A zero
        // change is forced to grey and gets no arrow. A missing change shows a grey dash.
        var good = change > 0 ? upIsGood : !upIsGood;
        var color = change == 0 ? "#64748b" : (good ? Green : Red);
        var arrow = change > 0 ? "▲" : change < 0 ? "▼" : "";
        return $"<span style=\"color:{color};font-weight:600;\">{arrow} {Math.Abs(change.Value).ToString("N1", CultureInfo.InvariantCulture)}%</span>";
    }

    /// <summary>
    /// Sections appear in a fixed order. Key figures and receivables are always present; targets,
    /// branches, salespeople, overdue debtors and cancellation reasons appear only when they have
    /// data.
    /// </summary>
    private static string BuildHtml(EmailText t, AnalysisEmailSchedule schedule, string companyName,
        AnalysisOverview o, AnalysisBreakdown branches, AnalysisBreakdown people, ProfitAnalysis profit,
        ReceivablesAnalysis receivables, TargetAchievement targets)
    {
        var sb = new StringBuilder();
        sb.Append($"<div dir=\"{t.Dir}\" style=\"font-family:Arial,Helvetica,sans-serif;font-size:13px;color:#0f172a;max-width:720px;\">");
        sb.Append($"<div style=\"font-size:18px;font-weight:bold;\">{E(schedule.Name)}</div>");
        sb.Append($"<div style=\"{Muted}margin-bottom:14px;\">{E(companyName)} · " +
            E(t.T("{0} compared with {1} · amounts {2} VAT", o.Period.Label, o.ComparePeriod?.Label, t.T(schedule.IncludeTax ? "incl." : "excl."))) + "</div>");

        var cur = o.Current;
        var cmp = o.Compare;

        Section(sb, t.T("Key figures"));
        // Each row holds the label, the bold current value, the previous value or a dash, and the
        // coloured change. Margin has no change cell. Returns and cancellations pass upIsGood
        // false, so a rise shows red.
        Table(t, sb, ["", t.T("This period"), t.T("Previous"), t.T("Change")],
        [
            KpiRow(t.T("Net sales"), N(cur.NetSales), cmp is null ? null : N(cmp.NetSales), Change(cur.NetSales, cmp?.NetSales)),
            KpiRow(t.T("Gross profit"), N(cur.GrossProfit), cmp is null ? null : N(cmp.GrossProfit), Change(cur.GrossProfit, cmp?.GrossProfit)),
            KpiRow(t.T("Margin"), $"{cur.MarginPercent:N1}%", cmp is null ? null : $"{cmp.MarginPercent:N1}%", null),
            KpiRow(t.T("Invoices"), N0(cur.Invoices), cmp is null ? null : N0(cmp.Invoices), Change(cur.Invoices, cmp?.Invoices)),
            KpiRow(t.T("Customers billed"), N0(cur.Customers), cmp is null ? null : N0(cmp.Customers), Change(cur.Customers, cmp?.Customers)),
            KpiRow(t.T("Collections"), N(o.Collections), o.CompareCollections is decimal cc ? N(cc) : null, Change(o.Collections, o.CompareCollections)),
            KpiRow(t.T("Returns"), N(cur.Returns), cmp is null ? null : N(cmp.Returns), Change(cur.Returns, cmp?.Returns), upIsGood: false),
            KpiRow(t.T("Cancelled invoices"), $"{N0(cur.CancelledInvoices)} · {N(cur.Cancelled)}", cmp is null ? null : $"{N0(cmp.CancelledInvoices)} · {N(cmp.Cancelled)}", Change(cur.Cancelled, cmp?.Cancelled), upIsGood: false),
            KpiRow(t.T("Net profit (accounts)"), N(profit.Current.NetProfit), profit.Compare is null ? null : N(profit.Compare.NetProfit), Change(profit.Current.NetProfit, profit.Compare?.NetProfit)),
        ]);

        // Only the first target row with a positive net-sales or gross-profit target is shown. If
        // no row has one, the section is left out.
        var target = targets.Rows.FirstOrDefault(r => r.NetSalesTarget > 0 || r.GrossProfitTarget > 0);
        if (target is not null)
        {
            Section(sb, t.T("Target achievement"));
            Table(t, sb, ["", t.T("Target"), t.T("Actual"), t.T("Achieved")],
            [
                [t.T("Net sales"), N(target.NetSalesTarget), N(target.NetSales), Achieved(target.NetSalesAchievedPercent)],
                [t.T("Gross profit"), N(target.GrossProfitTarget), N(target.GrossProfit), Achieved(target.GrossProfitAchievedPercent)],
            ]);
        }

        // The branch table appears only when the breakdown has two or more rows. A missing
        // comparison prints 0.00 as previous, while the change comes from the row's own growth
        // figure.
        if (branches.Rows.Count > 1)
        {
            Section(sb, t.T("Branches"));
            Table(t, sb, [t.T("Branch"), t.T("Net sales"), t.T("Previous"), t.T("Change"), t.T("Margin")],
                branches.Rows.Select(r => new[] { E(r.Name), N(r.Current.NetSales), N(r.Compare?.NetSales ?? 0m), ChangeHtml(r.GrowthPercent), $"{r.Current.MarginPercent:N1}%" }));
        }

        if (people.Rows.Any())
        {
            Section(sb, t.T("Salespeople"));
            Table(t, sb, [t.T("Salesperson"), t.T("Net sales"), t.T("Previous"), t.T("Change"), t.T("Margin")],
                people.Rows.Select(r => new[] { E(r.Name), N(r.Current.NetSales), N(r.Compare?.NetSales ?? 0m), ChangeHtml(r.GrowthPercent), $"{r.Current.MarginPercent:N1}%" }));
        }

        var rec = receivables.Current;
        Section(sb, t.T("Receivables on {0:dd MMM yyyy}", receivables.Period.ToDate));
        Table(t, sb, ["", t.T("Amount")],
        [
            [t.T("Outstanding"), N(rec.Outstanding)],
            [t.T("Overdue"), $"{N(rec.Overdue)} <span style=\"{Muted}\">({rec.OverduePercent:N1}%)</span>"],
            [t.T("Average days to collect"), rec.AverageDaysToCollect.ToString("N1")],
        ]);
        // Only debtors with something overdue are listed, at most five, in the order the
        // repository returned them. This table has no heading of its own and is skipped when no
        // debtor qualifies.
        var debtors = receivables.TopDebtors.Where(d => d.Overdue > 0).Take(5).ToList();
        if (debtors.Any())
            Table(t, sb, [t.T("Largest overdue"), t.T("Overdue"), t.T("Oldest")], debtors.Select(d => new[] { E(d.Name), N(d.Overdue), t.T("{0} days", d.OldestDaysOverdue) }));

        if (o.CancelReasons.Any())
        {
            Section(sb, t.T("Cancellations by reason"));
            Table(t, sb, [t.T("Reason"), t.T("Invoices"), t.T("Value")],
                o.CancelReasons.Select(r => new[] { E(r.Reason), N0(r.Count), N(r.Value) }));
        }

        sb.Append($"<p style=\"{Muted}font-size:11px;margin-top:18px;\">" + E(t.T("Sent automatically by FiscalApp ({0}). Sales figures are net of returns; net profit is from posted journal entries.", schedule.Name)) + "</p>");
        sb.Append("</div>");
        return sb.ToString();
    }

    /// <summary>
    /// Colours achievement by threshold: 100% or more is green, 80% up to 100% is amber, and
    /// anything below is red, so 85.0 shows amber. Null shows a plain dash.
    /// </summary>
    private static string Achieved(decimal? pct)
        => pct is null
            ? "—"
            : $"<span style=\"color:{(pct >= 100 ? Green : pct >= 80 ? "#b45309" : Red)};font-weight:600;\">{pct.Value.ToString("N1", CultureInfo.InvariantCulture)}%</span>";

    /// <summary>
    /// Cells go into the table as raw markup, which lets the current value be wrapped in bold and
    /// the change in a coloured span.
    /// </summary>
    private static string[] KpiRow(string label, string current, string? previous, decimal? change, bool upIsGood = true)
        => [label, $"<b>{current}</b>", previous ?? "—", ChangeHtml(change, upIsGood)];

    private static void Section(StringBuilder sb, string title)
        => sb.Append($"<div style=\"font-size:14px;font-weight:bold;margin:16px 0 6px;\">{E(title)}</div>");

    /// <summary>
    /// Header text is HTML-encoded here, but row cells are written as given, so callers encode any
    /// data text themselves. The first column aligns to t.Start; the other columns align to t.End
    /// and do not wrap.
    /// </summary>
    private static void Table(EmailText t, StringBuilder sb, string[] headers, IEnumerable<string[]> rows)
    {
        sb.Append("<table style=\"border-collapse:collapse;width:100%;\"><tr>");
        for (var i = 0; i < headers.Length; i++)
            sb.Append($"<th style=\"{Cell}text-align:{(i == 0 ? t.Start : t.End)};white-space:nowrap;background:#f1f5f9;font-weight:600;\">{E(headers[i])}</th>");
        sb.Append("</tr>");
        foreach (var row in rows)
        {
            sb.Append("<tr>");
            for (var i = 0; i < row.Length; i++)
                sb.Append($"<td style=\"{Cell}{(i == 0 ? "text-align:" + t.Start + ";" : "text-align:" + t.End + ";white-space:nowrap;")}\">{row[i]}</td>");
            sb.Append("</tr>");
        }
        sb.Append("</table>");
    }
}
