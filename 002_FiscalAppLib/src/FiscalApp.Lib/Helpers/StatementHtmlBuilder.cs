/*
 * Renders a statement of account as one HTML string with inline styles and English and Arabic
 * labels. The customer and vendor entry points only map their result's fields and pick the party
 * and document-column labels. They then hand off to BuildStatementHtmlCore, which writes one table
 * row per open item, then an aging table, then the closing available credit and total outstanding.
 */
using System.Net;
using System.Text;
using FiscalApp.Models.NonDBModels;

namespace FiscalApp.Lib.Helpers;

/// <summary>
/// Builds the statement PDF's body — the bilingual HTML page the customer statement of account and
/// the vendor statement of account share.
/// </summary>
public static class StatementHtmlBuilder
{
    /// <summary>
    /// Stacks an English label over its Arabic counterpart in a right-to-left span. The text is not
    /// HTML-encoded, and the calls here pass only fixed literals.
    /// </summary>
    private static string Bi(string english, string arabic) =>
        english + "<br/><span dir='rtl' lang='ar'>" + arabic + "</span>";

    public static string BuildCustomerStatementHtml(CustomerStatementResult s) =>
        BuildStatementHtmlCore(s.OpenItems, s.Aging, s.CustomerName, s.CustomerCode,
            s.StatementDate, s.AvailableCredit, s.TotalOutstanding,
            Bi("Customer", "العميل"), Bi("Invoice No.", "رقم الفاتورة"));

    public static string BuildVendorStatementHtml(VendorStatementResult s) =>
        BuildStatementHtmlCore(s.OpenItems, s.Aging, s.VendorName, s.VendorCode,
            s.StatementDate, s.AvailableCredit, s.TotalOutstanding,
            Bi("Vendor", "المورد"), Bi("Bill No.", "رقم فاتورة المشتريات"));

    /// <summary>
    /// The labels arrive as HTML, so partyLabel and documentColumnLabel may carry markup and go in
    /// without encoding, while partyName and partyCode are encoded.
    /// </summary>
    private static string BuildStatementHtmlCore(List<StatementOpenItem> openItems, AgingBucket aging,
        string partyName, string partyCode, DateTime statementDate, decimal availableCredit,
        decimal totalOutstanding, string partyLabel, string documentColumnLabel)
    {
        var rows = new StringBuilder();
        // One row per open item in list order. An empty list leaves the table body empty but still
        // prints the headers, the aging table and the totals.
        foreach (var r in openItems)
        {
            rows.Append("<tr>");
            // The document number is the only free text in the row, so it is the only cell
            // encoded; dates and amounts are formatted values.
            rows.Append($"<td style='padding:8px;'>{WebUtility.HtmlEncode(r.FullVchNo)}</td>");
            rows.Append($"<td style='padding:8px;'>{r.VchDateTime:dd-MMM-yyyy}</td>");
            // A missing due date prints an em dash instead of a date.
            rows.Append($"<td style='padding:8px;'>{r.DueDate?.ToString("dd-MMM-yyyy") ?? "—"}</td>");
            // N2 gives two decimals with group separators in the current culture, for example
            // 12345.6 becomes 12,345.60 under an English culture; the month abbreviations in the
            // dates follow the culture too.
            rows.Append($"<td style='padding:8px; text-align:right;'>{r.OriginalAmount:N2}</td>");
            rows.Append($"<td style='padding:8px; text-align:right;'>{r.AmountPaid:N2}</td>");
            rows.Append($"<td style='padding:8px; text-align:right; font-weight:600;'>{r.BalanceDue:N2}</td>");
            rows.Append("</tr>");
        }

        var openRows = rows.ToString();
        // Any amount over 90 days turns that cell red; zero or a negative value keeps the normal
        // text colour.
        var over90Color = aging.Over90 > 0 ? "#dc2626" : "#1e293b";
        var over90Style = $"color:{over90Color};";

        // In this interpolated string each doubled brace prints one brace, so four on each side
        // yield the literal {{CompanyName}} and {{CompanyAddress}} markers, which are not filled
        // in here.
        return $@"
<div style='font-family:Arial, sans-serif; padding:32px; font-size:12.5px; color:#1e293b;'>
    <div style='display:flex; justify-content:space-between; margin-bottom:24px;'>
        <div>
            <div style='font-size:20px; font-weight:700;'>{{{{CompanyName}}}}</div>
            <div style='font-size:11px; color:#64748b;'>{{{{CompanyAddress}}}}</div>
        </div>
        <div style='text-align:right;'>
            <div style='font-size:22px; font-weight:700;'>STATEMENT OF ACCOUNT</div>
            <div style='font-size:18px; font-weight:700;' dir='rtl' lang='ar'>كشف حساب</div>
            <div style='font-size:12px; color:#64748b;'>As of / كما في {statementDate:dd-MMM-yyyy}</div>
        </div>
    </div>
    <div style='margin-bottom:20px;'>
        <div style='font-size:10px; text-transform:uppercase; color:#94a3b8;'>{partyLabel}</div>
        <div style='font-size:14px; font-weight:600;'>{WebUtility.HtmlEncode(partyName)}</div>
        <div style='font-size:11px; color:#64748b;'>{WebUtility.HtmlEncode(partyCode)}</div>
    </div>
    <table style='width:100%; border-collapse:collapse; margin-bottom:24px;'>
        <thead>
            <tr style='background:#0f172a;'>
                <th style='padding:8px; color:#fff; text-align:left; font-size:10.5px;'>{documentColumnLabel}</th>
                <th style='padding:8px; color:#fff; text-align:left; font-size:10.5px;'>{Bi("Date", "التاريخ")}</th>
                <th style='padding:8px; color:#fff; text-align:left; font-size:10.5px;'>{Bi("Due Date", "تاريخ الاستحقاق")}</th>
                <th style='padding:8px; color:#fff; text-align:right; font-size:10.5px;'>{Bi("Original", "المبلغ الأصلي")}</th>
                <th style='padding:8px; color:#fff; text-align:right; font-size:10.5px;'>{Bi("Paid", "المدفوع")}</th>
                <th style='padding:8px; color:#fff; text-align:right; font-size:10.5px;'>{Bi("Balance", "الرصيد")}</th>
            </tr>
        </thead>
        <tbody>{openRows}</tbody>
    </table>
    <table style='width:100%; border-collapse:collapse; margin-bottom:20px;'>
        <thead>
            <tr style='background:#f1f5f9;'>
                <th style='padding:6px; text-align:right; font-size:10px;'>{Bi("Current", "غير مستحق")}</th>
                <th style='padding:6px; text-align:right; font-size:10px;'>{Bi("1-30 Days", "1-30 يومًا")}</th>
                <th style='padding:6px; text-align:right; font-size:10px;'>{Bi("31-60 Days", "31-60 يومًا")}</th>
                <th style='padding:6px; text-align:right; font-size:10px;'>{Bi("61-90 Days", "61-90 يومًا")}</th>
                <th style='padding:6px; text-align:right; font-size:10px;'>{Bi("90+ Days", "أكثر من 90 يومًا")}</th>
            </tr>
        </thead>
        <tbody>
            <tr>
                <td style='padding:6px; text-align:right;'>{aging.Current:N2}</td>
                <td style='padding:6px; text-align:right;'>{aging.Days1To30:N2}</td>
                <td style='padding:6px; text-align:right;'>{aging.Days31To60:N2}</td>
                <td style='padding:6px; text-align:right;'>{aging.Days61To90:N2}</td>
                <td style='padding:6px; text-align:right; {over90Style}'>{aging.Over90:N2}</td>
            </tr>
        </tbody>
    </table>
    <div style='display:flex; justify-content:space-between; padding-top:12px; border-top:2px solid #0f172a;'>
        <div>Available Credit / الرصيد الدائن المتاح: <strong>{availableCredit:N2}</strong></div>
        <div style='font-size:16px; font-weight:700;'>Total Outstanding / إجمالي المستحق: {totalOutstanding:N2}</div>
    </div>
</div>";
    }
}
