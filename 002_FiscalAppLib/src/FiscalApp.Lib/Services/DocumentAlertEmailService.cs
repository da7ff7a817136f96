/*
 * Sends one expiring-document e-mail for an alert setting. SendAsync works out the user-local date
 * and asks the repository for the alert rows for that date. When there are none, it returns null
 * without sending anything. Otherwise it loads the sending account and company name, builds a
 * subject counting expired and upcoming rows, renders the rows through BuildHtml, and returns the
 * subject after sending.
 */
using System.Net;
using System.Text;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.DocumentRepo;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Services;
using FiscalApp.Models.DocumentModels;
using FiscalApp.Models.EmailModels;
using FiscalApp.Models.MasterModels;

namespace FiscalApp.Lib.Services;

/// The single expiring-document email per user: one e-mail lists everything of theirs expired
/// (red) or about to (amber).
public class DocumentAlertEmailService : IDocumentAlertEmailService
{
    private readonly IDocumentRecordRepository _repo;
    private readonly ITenantEmailAccountRepository _accountRepo;
    private readonly ITenantCompanyRepository _companyRepo;
    private readonly IEmailSenderService _sender;
    private readonly IPreferenceRepository _preferences;

    public DocumentAlertEmailService(
        IDocumentRecordRepository repo,
        ITenantEmailAccountRepository accountRepo,
        ITenantCompanyRepository companyRepo,
        IEmailSenderService sender,
        IPreferenceRepository preferences)
    {
        _repo = repo;
        _accountRepo = accountRepo;
        _companyRepo = companyRepo;
        _sender = sender;
        _preferences = preferences;
    }

    public async Task<string?> SendAsync(DocumentAlertSetting setting, DateTime utcNow)
    {
        // Recipients are checked first, so a setting without any fails even on a day with nothing
        // to report.
        if (string.IsNullOrWhiteSpace(setting.Recipients))
            throw new InvalidOperationException("No recipients are set for the document expiry email.");

        // Dates are user-local, so "today" is too — the user's clock, not the host's (which, at a
        // cloud tenant, is UTC and would otherwise be up to a day adrift of theirs).
        var localToday = (utcNow + TimeSpan.FromMinutes(setting.UtcOffsetMinutes)).Date;

        // The repository decides which rows are alerts for the given local date. A negative
        // DaysLeft marks a document that has already expired.
        var rows = await _repo.GetAlertsForEmailAsync(localToday);
        if (rows.Count == 0) return null; // nothing to send today

        // The account is loaded only after rows are found, so a day with no rows returns null even
        // when no e-mail account is set up.
        var account = _accountRepo is TenantEmailAccountRepository concreteAccount
            ? await concreteAccount.GetWithDecryptedPasswordAsync() : null;
        if (account is null || !account.IsActive)
            throw new InvalidOperationException("No active email account is set up for this company.");

        var company = await _companyRepo.Get();
        var companyName = company?.CompanyRegName ?? company?.Name ?? "";

        // The language follows the preference of the user who last modified the setting.
        var text = new EmailText(await _preferences.IsArabicForUserAsync(setting.UserIdModify));

        // Rows due today have DaysLeft 0 and count as expiring, not expired. For example, five
        // rows with two negative give "Documents: 2 expired, 3 expiring soon", plus the company
        // suffix when a name exists.
        var expired = rows.Count(r => r.DaysLeft < 0);
        var subject = (expired > 0
                ? text.T("Documents: {0} expired, {1} expiring soon", expired, rows.Count - expired)
                : text.T("Documents: {0} expiring soon", rows.Count))
            + (string.IsNullOrEmpty(companyName) ? "" : $" — {companyName}");

        await _sender.SendAsync(account, setting.Recipients, null, null, null, subject,
            BuildHtml(text, companyName, localToday, rows),
            new List<(string FileName, byte[] Content, string ContentType)>());
        return subject;
    }

    // ---- HTML (inline styles; RTL is inherited from the wrapper's dir) ----

    private const string Muted = "color:#64748b;";
    private const string Cell = "padding:6px 10px;border-bottom:1px solid #e2e8f0;";
    private const string Red = "#b91c1c";
    private const string Amber = "#b45309";

    private static string E(string? s) => WebUtility.HtmlEncode(s ?? "");

    private static string BuildHtml(EmailText t, string companyName, DateTime today, List<DocumentExpiryRow> rows)
    {
        var sb = new StringBuilder();
        sb.Append($"<div dir=\"{t.Dir}\" style=\"font-family:Arial,Helvetica,sans-serif;font-size:13px;color:#0f172a;max-width:760px;\">");
        sb.Append($"<div style=\"font-size:18px;font-weight:bold;\">{E(t.T("Expiring documents"))}</div>");
        // This date and the expiry dates below are formatted with the translator's culture, so
        // weekday and month names follow the chosen language.
        sb.Append($"<div style=\"{Muted}margin-bottom:14px;\">{E(companyName)} · {today.ToString("dddd, dd MMM yyyy", t.Culture)}</div>");

        sb.Append("<table style=\"border-collapse:collapse;width:100%;\"><tr>");
        // Column titles are English keys that are passed through the translator and then encoded.
        // Every column aligns to the language's start side.
        foreach (var h in new[] { "For", "Name", "Branch", "Document", "Number", "Expires" })
            sb.Append($"<th style=\"{Cell}text-align:{t.Start};background:#f1f5f9;font-weight:600;\">{E(t.T(h))}</th>");
        sb.Append("</tr>");

        // Soonest first, so the urgent rows sit at the top.
        foreach (var r in rows.OrderBy(r => r.ExpiryDate))
        {
            var date = r.ExpiryDate.ToString("dd MMM yyyy", t.Culture);
            // DaysLeft 3 shows the date in amber over "in 3 day(s)", and 0 shows "Expires today".
            // Negative values flip sign, so -4 shows the date in red over "Expired 4 day(s) ago".
            var when = r.DaysLeft >= 0
                ? $"<span style=\"color:{Amber};font-weight:600;\">{date}</span><br/><span style=\"{Muted}font-size:11px;\">"
                  + E(r.DaysLeft == 0 ? t.T("Expires today") : t.T("in {0} day(s)", r.DaysLeft)) + "</span>"
                : $"<span style=\"color:{Red};font-weight:600;\">{date}</span><br/><span style=\"color:{Red};font-size:11px;\">"
                  + E(t.T("Expired {0} day(s) ago", -r.DaysLeft)) + "</span>";

            sb.Append("<tr>");
            // The owner type is mapped to a text key by DocumentExpiry.OwnerTypeText and then
            // translated.
            sb.Append($"<td style=\"{Cell}\">{E(t.T(DocumentExpiry.OwnerTypeText(r.OwnerType)))}</td>");
            // The owner code follows the name in muted text only when it is non-empty.
            sb.Append($"<td style=\"{Cell}\"><b>{E(r.OwnerName)}</b>{(string.IsNullOrEmpty(r.OwnerCode) ? "" : $" <span style=\"{Muted}\">{E(r.OwnerCode)}</span>")}</td>");
            sb.Append($"<td style=\"{Cell}\">{E(r.BranchName)}</td>");
            // HR document kinds are translated; other kinds use the regional name in Arabic when one is set.
            var docType = r.FromHrFile
                ? t.T(r.DocumentTypeName)
                : (t.Arabic && !string.IsNullOrWhiteSpace(r.DocumentTypeRegionalName)
                    ? r.DocumentTypeRegionalName!
                    : r.DocumentTypeName);
            sb.Append($"<td style=\"{Cell}\">{E(docType)}</td>");
            sb.Append($"<td style=\"{Cell}\">{E(r.DocumentNo)}</td>");
            sb.Append($"<td style=\"{Cell}white-space:nowrap;\">{when}</td>");
            sb.Append("</tr>");
        }
        sb.Append("</table>");

        sb.Append($"<p style=\"{Muted}font-size:11px;margin-top:18px;\">" +
            E(t.T("Open Expiring Documents in FiscalApp to renew them and attach the new copies. A renewed document stops appearing here.")) + "</p>");
        sb.Append("</div>");
        return sb.ToString();
    }
}
