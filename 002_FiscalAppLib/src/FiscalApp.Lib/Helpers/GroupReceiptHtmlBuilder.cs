/*
 * Builds a self-contained HTML receipt, in English and Arabic, for a payment received from a
 * client group. Invoice lines are grouped by customer, and each group gets a header, one row per
 * invoice and a subtotal. Company details, payment-instrument tiles, a summary table, the amount
 * in words and the signature area are then placed into one interpolated string. The local
 * functions Row and Tile append into the summary and instrument builders. Those builders are
 * filled before the final string reads them.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using FiscalApp.Lib.Services;
using FiscalApp.Models;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.TransModels.SalesModels;

namespace FiscalApp.Lib.Helpers
{
    public static class GroupReceiptHtmlBuilder
    {
        /// <summary>
        /// r and r.Lines must not be null. company may be null, and then the address, logo and VAT
        /// lines come out empty.
        /// </summary>
        public static string Build(GroupReceiptMaster r, TenantCompany company)
        {
            var lineRows = new StringBuilder();
            // LINQ GroupBy keeps groups in the order each CustomerId first appears. The customer
            // name, code and payment voucher number shown in the header come from the first line
            // of the group. In each invoice row the Paid column is PayAmount minus WriteOffAmount:
            // for example, 1000 paid with a 50 write-off shows 950.00. The write-off cell is left
            // blank unless the write-off is above zero.
            foreach (var grp in r.Lines.GroupBy(l => l.CustomerId))
            {
                // Customer header row
                var first = grp.First();
                // The header cell spans the first five columns, and the payment voucher number
                // sits in the sixth, the Paid column.
                lineRows.Append($@"
<tr style='background:#f1f5f9;'>
    <td colspan='5' style='padding:7px 8px; font-weight:700;'>{Html(first.CustomerName)}{(string.IsNullOrEmpty(first.CustomerCode) ? "" : $" <span style='color:#64748b; font-weight:400;'>({Html(first.CustomerCode)})</span>")}</td>
    <td style='padding:7px 8px; text-align:right; color:#64748b; font-size:11px;'>{Html(first.PaymentFullVchNo)}</td>
</tr>");
                // Invoice rows
                foreach (var line in grp)
                    lineRows.Append($@"
<tr>
    <td style='padding:6px 8px 6px 20px;'>{Html(line.InvoiceFullVchNo)}</td>
    <td style='padding:6px 8px;'>{line.InvoiceDate:dd-MMM-yyyy}</td>
    <td style='padding:6px 8px;'>{line.DueDate?.ToString("dd-MMM-yyyy") ?? "—"}</td>
    <td style='padding:6px 8px; text-align:right;'>{line.InvoiceAmount:N2}</td>
    <td style='padding:6px 8px; text-align:right;'>{(line.WriteOffAmount > 0 ? line.WriteOffAmount.ToString("N2") : "")}</td>
    <td style='padding:6px 8px; text-align:right;'>{line.PayAmount - line.WriteOffAmount:N2}</td>
</tr>");
                // Customer subtotal
                lineRows.Append($@"
<tr>
    <td colspan='5' style='padding:5px 8px; text-align:right; color:#64748b; border-bottom:1px solid #e2e8f0;'>{Bi("Subtotal", "المجموع الفرعي")}</td>
    <td style='padding:5px 8px; text-align:right; font-weight:700; border-bottom:1px solid #e2e8f0;'>{grp.Sum(l => l.PayAmount - l.WriteOffAmount):N2}</td>
</tr>");
            }

            // Blank parts are dropped before joining. For example, "12", "", "Olaya", "11564"
            // gives "12, Olaya, 11564".
            var address = company == null ? "" :
                string.Join(", ", new[] { company.BuildingNo, company.StreetName, company.District, company.PostalCode }
                    .Where(s => !string.IsNullOrWhiteSpace(s)));

            // Shown only when the logo bytes are non-empty. They are embedded as a base64 data URI
            // labelled image/png.
            var logo = company?.LogoImage is { Length: > 0 }
                ? $"<img src='data:image/png;base64,{Convert.ToBase64String(company.LogoImage)}' style='max-height:60px; max-width:160px; margin-bottom:6px;' />"
                : "";

            // Amount in words — English line only.
            var inWords = FiscalApp.Lib.Services.AmountInWords.IsSupported(r.CurrencyCode)
                ? AmountInWords.ToEnglish(r.AmountReceived, r.CurrencyCode) : "";

            var cancelledBanner = r.Status == CustomerPaymentStatus.CANCELLED
                ? "<div style='color:#dc2626; font-size:16px; font-weight:700; margin-top:4px;'>CANCELLED / <span dir='rtl' lang='ar'>ملغى</span></div>" : "";

            // Row and Tile write into these builders, so each builder must be declared before the
            // calls that use it.
            var summary = new StringBuilder();
            // Only Amount Received and Applied to Invoices are always shown. The other summary
            // rows appear only when their amount is above zero.
            Row(Bi("Amount Received", "المبلغ المستلم"), $"{r.AmountReceived:N2} {Html(r.CurrencyCode)}", bold: true);
            if (r.BankCharges > 0) Row(Bi("Bank Charges", "الرسوم البنكية"), r.BankCharges.ToString("N2"));
            if (r.WriteOffAmount > 0) Row(Bi("Write-off", "المشطوب"), r.WriteOffAmount.ToString("N2"));
            // For example, an AmountAdjusted of 5000 with a 200 write-off shows 4,800.00.
            Row(Bi("Applied to Invoices", "المطبق على الفواتير"), (r.AmountAdjusted - r.WriteOffAmount).ToString("N2"));
            // Row does not encode its label, so the customer name is HTML-encoded here before it
            // goes into the label text.
            if (r.ExcessAmount > 0) Row(Bi($"Excess (credit to {Html(r.ExcessCustomerName)})", $"الزيادة (رصيد لـ {Html(r.ExcessCustomerName)})"), r.ExcessAmount.ToString("N2"));

            // Tile skips blank values, so an instrument with no drawer bank or branch simply has
            // fewer tiles.
            var instrument = new StringBuilder();
            Tile(Bi("Payment Mode", "طريقة الدفع"), r.PayModeName);
            Tile(Bi("Deposited To", "أودع في"), r.DepositAccName);
            Tile(Bi("Reference / Cheque No.", "المرجع / رقم الشيك"), $"{r.RefNo}{(r.RefDate.HasValue ? $" ({r.RefDate:dd-MMM-yyyy})" : "")}");
            Tile(Bi("Drawer Bank", "البنك الساحب"), r.DrawerBank);
            Tile(Bi("Branch", "الفرع"), r.BranchName);

            // The company name falls back from CompanyRegName to Name. The VAT, amount-in-words
            // and note blocks are emitted only when they have content. The N2 and date formats use
            // the current culture.
            return $@"
<div style='font-family:Arial, sans-serif; padding:32px; font-size:12.5px; color:#1e293b;'>
    <div style='display:flex; justify-content:space-between; margin-bottom:24px;'>
        <div>
            {logo}
            <div style='font-size:20px; font-weight:700;'>{Html(company?.CompanyRegName ?? company?.Name)}</div>
            <div style='font-size:11px; color:#64748b;'>{Html(address)}</div>
            {(string.IsNullOrWhiteSpace(company?.CompanyVatRegNumber) ? "" : $"<div style='font-size:11px; color:#64748b;'>VAT No. / الرقم الضريبي {Html(company!.CompanyVatRegNumber)}</div>")}
        </div>
        <div style='text-align:right;'>
            <div style='font-size:22px; font-weight:700;'>RECEIPT</div>
            <div style='font-size:18px; font-weight:700;' dir='rtl' lang='ar'>سند قبض</div>
            <div style='font-size:14px; font-weight:600;'>{Html(r.FullVchNo)}</div>
            <div style='font-size:12px; color:#64748b;'>{r.VchDateTime:dd-MMM-yyyy}</div>
            {cancelledBanner}
        </div>
    </div>

    <div style='margin-bottom:16px;'>
        <div style='font-size:10px; text-transform:uppercase; color:#94a3b8;'>{Bi("Received From", "استلمنا من")}</div>
        <div style='font-size:14px; font-weight:600;'>{Html(r.ClientGroupName)}</div>
    </div>

    <div style='display:flex; flex-wrap:wrap; background:#f8fafc; border-radius:8px; padding:12px 16px; margin-bottom:20px;'>{instrument}</div>

    <table style='width:100%; border-collapse:collapse; margin-bottom:20px;'>
        <thead>
            <tr style='background:#0f172a;'>
                <th style='padding:8px; color:#fff; text-align:left; font-size:10.5px;'>{BiStacked("Invoice No.", "رقم الفاتورة")}</th>
                <th style='padding:8px; color:#fff; text-align:left; font-size:10.5px;'>{BiStacked("Date", "التاريخ")}</th>
                <th style='padding:8px; color:#fff; text-align:left; font-size:10.5px;'>{BiStacked("Due Date", "تاريخ الاستحقاق")}</th>
                <th style='padding:8px; color:#fff; text-align:right; font-size:10.5px;'>{BiStacked("Invoice Amount", "مبلغ الفاتورة")}</th>
                <th style='padding:8px; color:#fff; text-align:right; font-size:10.5px;'>{BiStacked("Write-off", "المشطوب")}</th>
                <th style='padding:8px; color:#fff; text-align:right; font-size:10.5px;'>{BiStacked("Paid", "المدفوع")}</th>
            </tr>
        </thead>
        <tbody>{lineRows}</tbody>
    </table>

    <div style='display:flex; justify-content:space-between; align-items:flex-start; break-inside:avoid; page-break-inside:avoid;'>
        <div style='max-width:55%;'>
            {(string.IsNullOrEmpty(inWords) ? "" : $"<div style='font-size:10px; text-transform:uppercase; color:#94a3b8;'>{Bi("Amount in Words", "المبلغ كتابة")}</div><div style='font-weight:600; margin-bottom:10px;'>{Html(inWords)}</div>")}
            {(string.IsNullOrWhiteSpace(r.Note) ? "" : $"<div style='font-size:10px; text-transform:uppercase; color:#94a3b8;'>{Bi("Note", "ملاحظة")}</div><div>{Html(r.Note)}</div>")}
        </div>
        <table style='min-width:280px; border-collapse:collapse; border-top:2px solid #0f172a;'>{summary}</table>
    </div>

    <div style='display:flex; justify-content:space-between; margin-top:60px; break-inside:avoid; page-break-inside:avoid;'>
        <div style='border-top:1px solid #94a3b8; padding-top:6px; width:200px; text-align:center; color:#64748b;'>{Bi("Received By", "المستلم")}</div>
        <div style='border-top:1px solid #94a3b8; padding-top:6px; width:200px; text-align:center; color:#64748b;'>{Bi("Authorised Signature", "التوقيع المعتمد")}</div>
    </div>
</div>";

            // Neither the label nor the value is encoded here. Callers pass literal labels,
            // numbers formatted with N2, or text they have already encoded with Html.
            void Row(string label, string value, bool bold = false) =>
                summary.Append($"<tr><td style='padding:3px 0; color:#64748b;'>{label}</td><td style='padding:3px 0; text-align:right;{(bold ? " font-weight:700; font-size:14px;" : "")}'>{value}</td></tr>");
            void Tile(string label, string value)
            {
                // This test runs on the raw value before it is encoded, and Tile then encodes the
                // value itself.
                if (string.IsNullOrWhiteSpace(value)) return;
                instrument.Append($"<div style='margin-right:28px;'><div style='font-size:10px; text-transform:uppercase; color:#94a3b8;'>{label}</div><div style='font-weight:600;'>{Html(value)}</div></div>");
            }
        }

        /// <summary>
        /// A null input becomes an empty string, so the result is never null.
        /// </summary>
        internal static string Html(string? s) => WebUtility.HtmlEncode(s ?? "");
        /// <summary>
        /// BiStacked puts the Arabic text on its own line for the table headers, while Bi keeps
        /// both languages inline, separated by a slash. Neither helper encodes its arguments.
        /// </summary>
        internal static string BiStacked(string english, string arabic) => english + "<br/><span dir='rtl' lang='ar'>" + arabic + "</span>";
        internal static string Bi(string english, string arabic) => english + " / <span dir='rtl' lang='ar'>" + arabic + "</span>";
    }
}
