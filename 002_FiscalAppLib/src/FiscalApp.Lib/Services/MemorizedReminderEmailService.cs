/*
 * Builds an HTML email listing the memorized transactions due at the tenant's local date and sends
 * it through the tenant's stored email account. SendAsync checks for recipients, then loads the
 * due list, the decrypted email account, the company name and the user's language, in that order.
 * It returns the sent subject, or null when nothing is due and no email goes out. BuildHtml lays
 * out one table row per due item, and EmailText supplies translated labels, text direction and
 * culture for both the subject and the body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using FiscalApp.Models.TransModels;
using FiscalApp.Models.EmailModels;
using FiscalApp.Models.MasterModels;
using FiscalApp.Lib.Repositories.TransactionRep;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MasterRep;

namespace FiscalApp.Lib.Services
{
    // Builds and sends the memorized-transaction reminder email: every transaction that is now due is
    // listed with its type, party and amount. This only SENDS the list — it posts nothing.
    public class MemorizedReminderEmailService : IMemorizedReminderEmailService
    {
        private readonly IMemorizedTransactionRepository _repo;
        private readonly ITenantEmailAccountRepository _accountRepo;
        private readonly ITenantCompanyRepository _companyRepo;
        private readonly IEmailSenderService _sender;
        private readonly IPreferenceRepository _preferences;

        public MemorizedReminderEmailService(
            IMemorizedTransactionRepository repo,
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

        /// <summary>
        /// Inline style fragments are pasted directly into style attributes; Muted and Cell end
        /// with a semicolon so more properties can follow them.
        /// </summary>
        private const string Muted = "color:#64748b;";
        private const string Cell = "padding:6px 10px;border-bottom:1px solid #e2e8f0;";
        private const string Red = "#b91c1c";

        public async Task<string?> SendAsync(MemorizedReminderSetting setting, DateTime utcNow)
        {
            // Missing recipients throw before any repository call, because a null return is
            // reserved for the nothing-due case.
            if (string.IsNullOrWhiteSpace(setting.Recipients))
                throw new InvalidOperationException("No recipients are set for the reminder email.");

            // The offset shifts UTC to the tenant's clock before the date is taken: at 22:30 UTC
            // with an offset of +180 minutes, the local time is 01:30, so localToday is the next
            // calendar day.
            var localToday = (utcNow + TimeSpan.FromMinutes(setting.UtcOffsetMinutes)).Date;

            // The due list at the tenant's local today.
            var due = await _repo.GetDueAsync(localToday, null);
            if (!due.Any())
                return null;

            // Only the concrete TenantEmailAccountRepository offers the decrypted-password lookup,
            // so any other implementation gives a null account and the check below throws.
            var account = _accountRepo is TenantEmailAccountRepository repo && repo is not null
                ? await repo.GetWithDecryptedPasswordAsync()
                : null;
            if (account is null || !account.IsActive)
                throw new InvalidOperationException("No active email account is set up for this company.");

            var company = await _companyRepo.Get();
            // The registered name wins over the plain name; if both are missing, the name is empty
            // and the subject gets no " — company" suffix.
            var companyName = company?.CompanyRegName ?? company?.Name ?? "";

            // The user's language drives this reminder's own labels (subject, headings, column names).
            var t = new EmailText(await _preferences.IsArabicForUserAsync(setting.UserIdModify));

            var subject = t.T("Transactions to post: {0} due on {1:dd MMM yyyy}", due.Count, localToday)
                          + (string.IsNullOrEmpty(companyName) ? "" : " — " + companyName);

            // The body is built only after the due list is known to be non-empty, and it goes out
            // with an empty attachment list.
            await _sender.SendAsync(account, setting.Recipients, null, null, null, subject,
                BuildHtml(t, companyName, localToday, due), new List<(string, byte[], string)>());

            return subject;
        }

        /// <summary>
        /// Null becomes an empty string, and the rest is HTML-encoded so names and notes can't
        /// inject markup into the body.
        /// </summary>
        private static string E(string? s) => WebUtility.HtmlEncode(s ?? "");

        private static string BuildHtml(EmailText t, string companyName, DateTime today, List<MemorizedTransaction> due)
        {
            var sb = new StringBuilder();
            sb.Append($"<div dir=\"{t.Dir}\" style=\"font-family:Arial,Helvetica,sans-serif;font-size:13px;color:#0f172a;max-width:720px;\">");
            sb.Append($"<div style=\"font-size:18px;font-weight:bold;\">{E(t.T("Memorized transactions to post"))}</div>");
            // The heading date uses the translation culture, so day and month names follow the
            // user's language.
            sb.Append($"<div style=\"{Muted}margin-bottom:14px;\">{E(companyName)} · {today.ToString("dddd, dd MMM yyyy", t.Culture)}</div>");
            sb.Append("<table style=\"border-collapse:collapse;width:100%;\"><tr>");
            // Five text columns start-aligned, then the amount end-aligned.
            foreach (var h in new[] { "Name", "Type", "Party", "Branch", "Due", "Amount" })
                sb.Append($"<th style=\"{Cell}text-align:{(h == "Amount" ? t.End : t.Start)};background:#f1f5f9;font-weight:600;\">{E(t.T(h))}</th>");
            sb.Append("</tr>");
            foreach (var d in due)
            {
                // NextDueDate is dereferenced without a check, so every item GetDueAsync returns
                // is expected to carry one. A null here throws.
                var nextDate = d.NextDueDate!.Value.Date;
                var dueText = nextDate.ToString("dd MMM yyyy", t.Culture);
                // There are three cases. Dates before today are red, with an occurrence count
                // added only when OverdueCount exceeds 1. Later dates get a countdown: due two
                // days after today shows "in 2 day(s)". A date equal to today is shown plain.
                if (nextDate < today)
                    dueText = $"<span style=\"color:{Red};font-weight:600;\">{dueText}</span>" +
                              (d.OverdueCount > 1 ? $"<br/><span style=\"{Muted}font-size:11px;\">{E(t.T("{0} occurrences due", d.OverdueCount))}</span>" : "");
                else if (nextDate > today)
                    dueText = $"{dueText}<br/><span style=\"{Muted}font-size:11px;\">{E(t.T("in {0} day(s)", (nextDate - today).Days))}</span>";
                sb.Append("<tr>");
                // Notes, when present, appear under the bold name in smaller muted text.
                sb.Append($"<td style=\"{Cell}\"><b>{E(d.Name)}</b>{(string.IsNullOrEmpty(d.Notes) ? "" : $"<br/><span style=\"{Muted}font-size:11px;\">{E(d.Notes)}</span>")}</td>");
                // The document type name goes through the translator, so known type names show in
                // the user's language.
                sb.Append($"<td style=\"{Cell}\">{E(t.T(d.DocTypeName))}</td>");
                sb.Append($"<td style=\"{Cell}\">{E(d.PartyName)}</td>");
                sb.Append($"<td style=\"{Cell}\">{E(d.BranchName)}</td>");
                sb.Append($"<td style=\"{Cell}white-space:nowrap;\">{dueText}</td>");
                // The amount always uses invariant "N2" whatever the language: 1234.5 shows as
                // "1,234.50". It is not encoded because the formatted number holds no markup
                // characters.
                sb.Append($"<td style=\"{Cell}text-align:{t.End};white-space:nowrap;\">{d.DisplayAmount.ToString("N2", System.Globalization.CultureInfo.InvariantCulture)}</td>");
                sb.Append("</tr>");
            }
            sb.Append("</table>");
            sb.Append($"<p style=\"{Muted}font-size:11px;margin-top:18px;\">{E(t.T("Open Memorized Transactions in FiscalApp to review and post each one. Nothing is posted automatically. Amounts are from when each transaction was memorized."))}</p>");
            sb.Append("</div>");
            return sb.ToString();
        }
    }
}
