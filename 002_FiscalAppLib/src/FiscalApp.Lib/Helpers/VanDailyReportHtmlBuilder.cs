/*
 * Renders one van's daily session report as a self-contained HTML fragment with inline styles.
 * Build reads a VanDailyReport and its Session and writes, top to bottom: a header, the van and
 * day status, the open, close and reopen times, the sales, payments and returns tables, the cash
 * reconciliation and two signature lines. Every label pairs English with Arabic text marked
 * right-to-left. Free-text fields go through Html before they are inserted. The company name and
 * address are emitted as literal brace tokens rather than filled in here.
 */
using System.Net;
using FiscalApp.Models.NonDBModels;

namespace FiscalApp.Lib.Helpers;

public static class VanDailyReportHtmlBuilder
{
    /// <summary>
    /// Turns any value into HTML-safe text. Convert.ToString yields an empty string for null and
    /// formats other values with the current culture. HtmlEncode then escapes characters such as
    /// &lt;, &gt; and &amp;, so a van name like A&lt;B prints literally instead of becoming markup.
    /// The ?? fallback keeps the result non-null.
    /// </summary>
    private static string Html(object? value) => WebUtility.HtmlEncode(Convert.ToString(value)) ?? "";
    /// <summary>
    /// Returns the whole report as one string and touches no database or shared state. r.Session
    /// must be non-null, because it is dereferenced immediately. Only VanName, VanCode and
    /// LastReopenReason are encoded. Numbers and dates are written in directly, with amounts in N2
    /// form (1234.5 becomes 1,234.50 under an en-US culture) and day and month names taken from the
    /// current culture.
    /// </summary>
    public static string Build(VanDailyReport r)
    {
        // Only status 1 counts as open. Every other value, including unknown codes, is shown as
        // closed.
        string statusLabel = r.Session.Status == 1 ? "OPEN / مفتوح" : "CLOSED / مغلق";
        // The color uses the same status test as the label, so the two always agree.
        string statusColor = r.Session.Status == 1 ? "#d97706" : "#16a34a";
        // A null variance is treated as zero for coloring only, so it gets the non-negative color
        // while the value itself prints as a dash. Example: -12.50 takes the first color, while 0
        // or 3.00 take the second.
        string varianceColor = (r.Session.CashVariance ?? 0) < 0 ? "#dc2626" : "#16a34a";

        // The verbatim interpolated string uses single-quoted HTML attributes, so no double quotes
        // need escaping. Doubled braces emit the literal tokens {CompanyName} and
        // {CompanyAddress}. The reopen row is a nested interpolated string, added only when
        // ReopenCount is above zero and otherwise replaced by an empty string. A null ClosedAt,
        // CashCollected or CashVariance prints as an em dash. TotalReturns gets a hard-coded minus
        // prefix, so a stored 50 shows as -50.00.
        return $@"
<div style='font-family:Arial, sans-serif; max-width:700px; margin:0 auto; padding:32px; font-size:12.5px; color:#1e293b;'>
    <div style='display:flex; justify-content:space-between; margin-bottom:20px;'>
        <div>
            <div style='font-size:20px; font-weight:700;'>{{CompanyName}}</div>
            <div style='font-size:11px; color:#64748b;'>{{CompanyAddress}}</div>
        </div>
        <div style='text-align:right;'>
            <div style='font-size:20px; font-weight:700;'>VAN DAILY REPORT / <span dir='rtl' lang='ar'>التقرير اليومي للشاحنة</span></div>
            <div style='font-size:12px; color:#64748b;'>{r.Session.BusinessDate:dddd, dd MMMM yyyy}</div>
        </div>
    </div>

    <div style='display:flex; justify-content:space-between; background:#f8fafc; border-radius:10px; padding:14px 18px; margin-bottom:20px;'>
        <div>
            <div style='font-size:10px; text-transform:uppercase; color:#94a3b8;'>Van / <span dir='rtl' lang='ar'>الشاحنة</span></div>
            <div style='font-size:14px; font-weight:700;'>{Html(r.VanName)} ({Html(r.VanCode)})</div>
        </div>
        <div style='text-align:right;'>
            <div style='font-size:10px; text-transform:uppercase; color:#94a3b8;'>Day Status / <span dir='rtl' lang='ar'>حالة اليوم</span></div>
            <div style='font-size:14px; font-weight:700; color:{statusColor};'>{statusLabel}</div>
        </div>
    </div>

    <table style='width:100%; border-collapse:collapse; margin-bottom:16px; font-size:11.5px; color:#64748b;'>
        <tr>
            <td style='padding:4px 0;'>Opened / <span dir='rtl' lang='ar'>فُتح</span></td>
            <td style='text-align:right; color:#0f172a;'>{r.Session.OpenedAt:dd-MMM-yyyy HH:mm}</td>
        </tr>
        <tr>
            <td style='padding:4px 0;'>Closed / <span dir='rtl' lang='ar'>أُغلق</span></td>
            <td style='text-align:right; color:#0f172a;'>{(r.Session.ClosedAt.HasValue ? r.Session.ClosedAt.Value.ToString("dd-MMM-yyyy HH:mm") : "—")}</td>
        </tr>
        {(r.Session.ReopenCount > 0 ? $@"
        <tr>
            <td style='padding:4px 0; color:#d97706;'>Reopened / <span dir='rtl' lang='ar'>أُعيد فتحه</span></td>
            <td style='text-align:right; color:#d97706;'>{r.Session.ReopenCount} time(s) / مرة — last reason / آخر سبب: {Html(r.Session.LastReopenReason)}</td>
        </tr>" : "")}
    </table>

    <div style='font-size:13px; font-weight:700; text-transform:uppercase; letter-spacing:0.3px; color:#334155; margin:20px 0 8px;'>Sales Summary / <span dir='rtl' lang='ar'>ملخص المبيعات</span></div>
    <table style='width:100%; border-collapse:collapse;'>
        <tr style='background:#0f172a;'>
            <th style='padding:8px; color:#fff; text-align:left; font-size:10.5px;'>Metric / <span dir='rtl' lang='ar'>البند</span></th>
            <th style='padding:8px; color:#fff; text-align:right; font-size:10.5px;'>Value / <span dir='rtl' lang='ar'>القيمة</span></th>
        </tr>
        <tr><td style='padding:8px; border-bottom:1px solid #f1f5f9;'>Number of Sales / <span dir='rtl' lang='ar'>عدد المبيعات</span></td><td style='padding:8px; text-align:right; border-bottom:1px solid #f1f5f9;'>{r.SalesCount}</td></tr>
        <tr><td style='padding:8px; border-bottom:1px solid #f1f5f9;'>Cash Sales / <span dir='rtl' lang='ar'>المبيعات النقدية</span></td><td style='padding:8px; text-align:right; border-bottom:1px solid #f1f5f9;'>{r.CashSales:N2}</td></tr>
        <tr><td style='padding:8px; border-bottom:1px solid #f1f5f9;'>Credit Sales / <span dir='rtl' lang='ar'>المبيعات الآجلة</span></td><td style='padding:8px; text-align:right; border-bottom:1px solid #f1f5f9;'>{r.CreditSales:N2}</td></tr>
        <tr><td style='padding:8px; border-bottom:1px solid #f1f5f9;'>Total Tax Collected / <span dir='rtl' lang='ar'>إجمالي الضريبة المحصلة</span></td><td style='padding:8px; text-align:right; border-bottom:1px solid #f1f5f9;'>{r.TotalTax:N2}</td></tr>
        <tr><td style='padding:8px; font-weight:700;'>Total Sales / <span dir='rtl' lang='ar'>إجمالي المبيعات</span></td><td style='padding:8px; text-align:right; font-weight:700;'>{r.TotalSales:N2}</td></tr>
    </table>

    <div style='font-size:13px; font-weight:700; text-transform:uppercase; letter-spacing:0.3px; color:#334155; margin:20px 0 8px;'>Payments Collected / <span dir='rtl' lang='ar'>الدفعات المحصلة</span></div>
    <table style='width:100%; border-collapse:collapse;'>
        <tr style='background:#0f172a;'>
            <th style='padding:8px; color:#fff; text-align:left; font-size:10.5px;'>Metric / <span dir='rtl' lang='ar'>البند</span></th>
            <th style='padding:8px; color:#fff; text-align:right; font-size:10.5px;'>Value / <span dir='rtl' lang='ar'>القيمة</span></th>
        </tr>
        <tr><td style='padding:8px; border-bottom:1px solid #f1f5f9;'>Number of Payments / <span dir='rtl' lang='ar'>عدد الدفعات</span></td><td style='padding:8px; text-align:right; border-bottom:1px solid #f1f5f9;'>{r.PaymentsCount}</td></tr>
        <tr><td style='padding:8px; font-weight:700;'>Total Collected / <span dir='rtl' lang='ar'>إجمالي المحصل</span></td><td style='padding:8px; text-align:right; font-weight:700;'>{r.TotalPaymentsCollected:N2}</td></tr>
    </table>

    <div style='font-size:13px; font-weight:700; text-transform:uppercase; letter-spacing:0.3px; color:#334155; margin:20px 0 8px;'>Returns (Credit Notes) / <span dir='rtl' lang='ar'>المرتجعات (الإشعارات الدائنة)</span></div>
    <table style='width:100%; border-collapse:collapse;'>
        <tr style='background:#0f172a;'>
            <th style='padding:8px; color:#fff; text-align:left; font-size:10.5px;'>Metric / <span dir='rtl' lang='ar'>البند</span></th>
            <th style='padding:8px; color:#fff; text-align:right; font-size:10.5px;'>Value / <span dir='rtl' lang='ar'>القيمة</span></th>
        </tr>
        <tr><td style='padding:8px; border-bottom:1px solid #f1f5f9;'>Number of Returns / <span dir='rtl' lang='ar'>عدد المرتجعات</span></td><td style='padding:8px; text-align:right; border-bottom:1px solid #f1f5f9;'>{r.ReturnsCount}</td></tr>
        <tr><td style='padding:8px; font-weight:700;'>Total Returns / <span dir='rtl' lang='ar'>إجمالي المرتجعات</span></td><td style='padding:8px; text-align:right; font-weight:700; color:#dc2626;'>-{r.TotalReturns:N2}</td></tr>
    </table>

    <div style='display:flex; justify-content:space-between; align-items:center; margin-top:24px; padding-top:16px; border-top:2px solid #0f172a;'>
        <div>
            <div style='font-size:11px; color:#64748b;'>Cash Expected / <span dir='rtl' lang='ar'>النقد المتوقع</span></div>
            <div style='font-size:16px; font-weight:700;'>{r.Session.CashExpected:N2}</div>
        </div>
        <div>
            <div style='font-size:11px; color:#64748b;'>Cash Collected / <span dir='rtl' lang='ar'>النقد المحصل</span></div>
            <div style='font-size:16px; font-weight:700;'>{r.Session.CashCollected?.ToString("N2") ?? "—"}</div>
        </div>
        <div>
            <div style='font-size:11px; color:#64748b;'>Variance / <span dir='rtl' lang='ar'>الفرق</span></div>
            <div style='font-size:16px; font-weight:700; color:{varianceColor};'>{r.Session.CashVariance?.ToString("N2") ?? "—"}</div>
        </div>
    </div>

    <div style='margin-top:40px; display:flex; justify-content:space-between; font-size:11px; color:#94a3b8;'>
        <div><div style='border-top:1px solid #cbd5e1; width:160px; padding-top:6px;'>Driver Signature / <span dir='rtl' lang='ar'>توقيع السائق</span></div></div>
        <div><div style='border-top:1px solid #cbd5e1; width:160px; padding-top:6px;'>Office Verified By / <span dir='rtl' lang='ar'>تحقق المكتب</span></div></div>
    </div>
</div>";
    }
}
