/*
 * Builds a fixed sample document for a voucher type and renders preview HTML and, for e-mail, a
 * subject through TemplateRenderer. Render normalises the currency and calls Build, which sends
 * payment types to FillPayment, fills a short refund block, or otherwise builds an invoice-style
 * document with three item lines and totals computed from them. The e-mail path swaps a note
 * placeholder and renders the subject. The print path swaps in a QR image encoded from the company
 * name, VAT number and document total. Details holds SampleItemLine or SamplePaymentLine objects
 * depending on the type, so templates see different row shapes per voucher kind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using FiscalApp.Lib.Helpers;
using FiscalApp.Models.MasterModels;

namespace FiscalApp.Lib.Services;

/// <summary>
/// Sample documents for template designer previews.
/// </summary>
public static class TemplateSamples
{
    /// <summary>
    /// Voucher type ids that Build and FillPayment compare against; any id not listed here falls
    /// through to the invoice-style sample numbered INV-00125.
    /// </summary>
    private const int PurchaseOrder = 3;
    private const int PaymentVoucher = 7;
    private const int Estimate = 11;
    private const int InvoicePayment = 14;
    private const int CreditNote = 29;
    private const int SalesOrder = 35;
    private const int DeliveryNote = 36;
    private const int VendorRefund = 41;
    private const int CustomerRefund = 42;
    private const int GroupPayment = 50;

    /// <summary>
    /// A flat bag of nullable preview fields; each voucher kind fills only a subset, and the rest
    /// stay null.
    /// </summary>
    public sealed class SampleDocument
    {
        public string? FullVchNo { get; set; }
        public DateTime? VchDateTime { get; set; }
        public DateTime? DueDate { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public DateTime? ExpectedDeliveryDate { get; set; }
        public string? RefNumber { get; set; }
        public string? Note { get; set; }
        public string? Reason { get; set; }
        public string? BranchName { get; set; }
        public string? WarehouseName { get; set; }
        public string? SalesmanName { get; set; }
        public string? CurrencyCode { get; set; }
        public string? StatusDisplayName { get; set; }
        public string? SourceInvoiceFullVchNo { get; set; }
        public string? CustomerName { get; set; }
        public string? CustomerCode { get; set; }
        public string? CustomerBillAddress { get; set; }
        public string? CustomerTaxNumber { get; set; }

        public string? CustomerRegionalName { get; set; }
        public string? CustomerCrNumber { get; set; }
        public string? CustomerBuildingNo { get; set; }
        public string? CustomerStreetName { get; set; }
        public string? CustomerDistrict { get; set; }
        public string? CustomerCity { get; set; }
        public string? CustomerPostalCode { get; set; }
        public string? CustomerAdditionalNo { get; set; }
        public string? CustomerCountry { get; set; }
        /// <summary>
        /// Recomputed on every read from the seven customer address parts through
        /// NationalAddressText.Join, so setting those parts in Build is enough to fill it.
        /// </summary>
        public string? CustomerNationalAddress =>
            NationalAddressText.Join(CustomerBuildingNo, CustomerStreetName, CustomerDistrict,
                CustomerCity, CustomerPostalCode, CustomerAdditionalNo, CustomerCountry);
        public string? VendorName { get; set; }
        public string? ZatcaTitle { get; set; }
        public string? ZatcaTitleAr { get; set; }
        public string? IssueDateTime { get; set; }
        public string? SaleType { get; set; }
        public string? SaleTypeAr { get; set; }
        public string? SourceInvoiceDateText { get; set; }
        public string? VendorCode { get; set; }
        public decimal? TotalAmount { get; set; }
        public decimal? TotalDiscountAmount { get; set; }
        public decimal? TotalTaxableAmount { get; set; }
        public decimal? TotalTaxAmount { get; set; }
        public decimal? RoundOffAmount { get; set; }
        public decimal? TotalAmountWithTax { get; set; }

        public string? ReceivedFrom { get; set; }
        public string? PayModeName { get; set; }
        public string? DepositAccName { get; set; }
        public string? PaidFromAccName { get; set; }
        public string? RefNo { get; set; }
        public DateTime? RefDate { get; set; }
        public string? DrawerBank { get; set; }
        public string? PayeeBank { get; set; }
        public decimal? AmountReceived { get; set; }
        public decimal? AmountPaid { get; set; }
        public decimal? RefundAmount { get; set; }
        public decimal? BankCharges { get; set; }
        public decimal? CreditApplied { get; set; }
        public decimal? AmountAdjusted { get; set; }
        public decimal? WriteOffAmount { get; set; }
        public decimal? ExcessAmount { get; set; }
        public int? CustomerCount { get; set; }
        /// <summary>
        /// Pre-built HTML fragments rather than data: SummaryRows is set only for the group payment
        /// type, and CancelledStamp is set to an empty string for customer payments.
        /// </summary>
        public string? SummaryRows { get; set; }
        public string? CancelledStamp { get; set; }

        /// <summary>
        /// Starts as an empty list so Build and FillPayment can AddRange without a null check;
        /// refund and vendor payment samples leave it empty.
        /// </summary>
        public List<object> Details { get; set; } = new();
    }

    /// <summary>
    /// One goods or service row; Rate carries the unit price, and the Line* amounts are derived in
    /// Build from quantity, price, discount and tax rate.
    /// </summary>
    public sealed class SampleItemLine
    {
        public int ItemId { get; set; }
        public int TaxId { get; set; }
        public decimal Rate { get; set; }
        public decimal Qty { get; set; }
        public string? ItemCode { get; set; }
        public string? ItemName { get; set; }
        public string? Description { get; set; }
        public string? UnitCode { get; set; }
        public string? TaxName { get; set; }

        public string? ItemRegionalName { get; set; }
        public decimal? TaxRate { get; set; }
        public decimal? LineAmount { get; set; }
        public decimal? TotalDiscount { get; set; }
        public decimal? LineTaxableAmount { get; set; }
        public decimal? LineTaxAmount { get; set; }
        public decimal? LineAmountWithTax { get; set; }
    }

    /// <summary>
    /// One invoice settled by a payment; the header and subtotal fields hold ready-made table rows
    /// and are set only in the group layout.
    /// </summary>
    public sealed class SamplePaymentLine
    {
        public string? CustomerHeaderRow { get; set; }
        public string? CustomerSubtotalRow { get; set; }
        public string? InvoiceFullVchNo { get; set; }
        public DateTime? InvoiceDate { get; set; }
        public DateTime? DueDate { get; set; }
        public decimal? InvoiceAmount { get; set; }
        public decimal? WriteOffAmount { get; set; }

        public string? WriteOffText { get; set; }
        public decimal? PaidAmount { get; set; }
    }

    /// <summary>
    /// Renders the payload's HTML with sample data for the voucher type; print previews also get a
    /// sample QR image, e-mail previews get the subject rendered as well.
    /// </summary>
    public static (string Html, string? Subject) Render(int vchTypeId, string html, string subject,
        bool isEmail, TenantCompany company, string currencyCode)
    {
        // Blank or whitespace currency falls back to SAR; otherwise it is trimmed and upper-cased,
        // so " aed " becomes "AED" and matches the exact "AED" check Build uses to pick the tax
        // rate.
        var currency = string.IsNullOrWhiteSpace(currencyCode) ? "SAR" : currencyCode.Trim().ToUpperInvariant();
        var doc = Build(vchTypeId, currency);

        if (isEmail)
        {
            // Email previews carry no QR; a fixed note stands in for the typed note.
            var emailHtml = html.Replace("{{AdditionalMessage}}",
                "<p style=\"font-size:14px; line-height:1.6; white-space:pre-wrap;\">(The note typed when sending appears here.)</p>",
                System.StringComparison.OrdinalIgnoreCase);
            // A null subject stays null; otherwise the subject is rendered against the same sample
            // document. The e-mail path passes false as the last argument, while the print path
            // passes true.
            return (TemplateRenderer.Render(emailHtml, doc, company, false), subject == null
                ? null : TemplateRenderer.Render(subject, doc, company, false));
        }

        // The QR payload is "name | VAT number | total" with the total at two decimals, UTF-8
        // encoded and then Base64 encoded before it reaches the helper. For an SAR invoice sample
        // the total part is 5232.50. Payment and refund samples leave TotalAmountWithTax null, so
        // that part is empty.
        var qrImg = QrCodeHelper.GenerateQrImageBase64(
            System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(
                $"{company.CompanyRegName} | {company.CompanyVatRegNumber} | {doc.TotalAmountWithTax:0.00}")));
        // This replacement is ordinal and case-sensitive, unlike the case-insensitive
        // AdditionalMessage swap on the e-mail path.
        return (TemplateRenderer.Render(html.Replace("{{EInvoiceQrImageBase64}}", qrImg), doc, company, true), null);
    }

    /// <summary>
    /// Fixed sample company block shown next to a sample document.
    /// </summary>
    public static TenantCompany SampleCompany() => new()
    {
        Name = "Sample Trading Co.",
        CompanyRegName = "Sample Trading Co.",
        CompanyRegRegionalName = "شركة النموذج التجارية",
        CompanyRegNumber = "1010123456",
        CompanyVatRegNumber = "300123456700003",
        BuildingNo = "7421",
        StreetName = "King Fahd Road",
        District = "Al Olaya",
        PostalCode = "12214",
        AdditionalNo = "3245",
        CityName = "Riyadh",
        country = new FiscalApp.Models.CommonModels.Country { Name = "Saudi Arabia" },
    };

    private static SampleDocument Build(int vchTypeId, string currency)
    {
        // All sample dates are offset from today, so previews always show current-looking dates.
        var now = DateTime.Today;
        var doc = new SampleDocument { VchDateTime = now, BranchName = "Main Branch", CurrencyCode = currency,
            Note = "Sample document for the template preview." };
        // Payment types return here with their payment fields and payment lines only; no item
        // lines or tax totals are built.
        if (vchTypeId is PaymentVoucher or InvoicePayment or GroupPayment)
        {
            FillPayment(doc, vchTypeId, currency);
            return doc;
        }
        // Both refund kinds get customer and vendor names and a 750 refund from cash, with no
        // detail lines; only the voucher number differs.
        if (vchTypeId is VendorRefund or CustomerRefund)
        {
            doc.FullVchNo = vchTypeId == CustomerRefund ? "CCR-00012" : "VCR-00004";
            doc.CustomerName = "Al Noor Trading LLC";
            doc.VendorName = "Gulf Office Supplies";
            doc.RefundAmount = 750m;
            doc.PaidFromAccName = "Cash in Hand";
            return doc;
        }

        // Percentage VAT rate: 5 for AED, 15 for every other currency.
        var rate = currency == "AED" ? 5m : 15m;
        // Picks a voucher number by type; invoices and any unlisted id get INV-00125.
        doc.FullVchNo = vchTypeId == CreditNote ? "CM-00018"
            : vchTypeId == Estimate ? "EST-00031"
            : vchTypeId == SalesOrder ? "SO-00027"
            : vchTypeId == DeliveryNote ? "DN-00044"
            : vchTypeId == PurchaseOrder ? "PO-00015" : "INV-00125";
        doc.RefNumber = "REF-7781";
        doc.SalesmanName = "Omar Haddad";
        doc.WarehouseName = "Main Warehouse";
        // Every date, reference and reason field is set whatever the type, so any template's
        // placeholders find a value.
        doc.DueDate = now.AddDays(30);
        doc.ExpiryDate = now.AddDays(15);
        doc.ExpectedDeliveryDate = now.AddDays(7);
        doc.SourceInvoiceFullVchNo = "INV-00098";
        doc.Reason = "Goods returned damaged";
        doc.StatusDisplayName = "Open";

        // Only purchase orders are vendor-facing; all other types get the full customer block,
        // including the structured national address parts.
        if (vchTypeId == PurchaseOrder) { doc.VendorName = "Gulf Office Supplies"; doc.VendorCode = "VEN-0007"; }
        else
        {
            doc.CustomerName = "Al Noor Trading LLC"; doc.CustomerCode = "CUS-0012";
            doc.CustomerBillAddress = "Building 12, Prince Sultan St, Jeddah"; doc.CustomerTaxNumber = "310987654300003";
            // Bilingual name and structured national address.
            doc.CustomerRegionalName = "شركة النور التجارية";
            doc.CustomerCrNumber = "4030123456";
            doc.CustomerBuildingNo = "2817";
            doc.CustomerStreetName = "Prince Sultan Street";
            doc.CustomerDistrict = "Al Rawdah";
            doc.CustomerCity = "Jeddah";
            doc.CustomerPostalCode = "23435";
            doc.CustomerAdditionalNo = "7712";
            doc.CustomerCountry = "Saudi Arabia";
        }
        // ZATCA / KSA-wide fields, so the fiscal invoice designs preview realistically.
        doc.ZatcaTitle = vchTypeId == CreditNote ? "CREDIT NOTE" : "TAX INVOICE";
        doc.ZatcaTitleAr = vchTypeId == CreditNote ? "إشعار دائن" : "فاتورة ضريبية";
        // Issue time is today at 10:30, pre-formatted as text, for example "05/03/2025 10:30".
        doc.IssueDateTime = now.AddHours(10.5).ToString("dd/MM/yyyy HH:mm");
        doc.SaleType = "Credit Sale";
        doc.SaleTypeAr = "بيع آجل";
        doc.SourceInvoiceDateText = now.AddDays(-12).ToString("dd/MM/yyyy");
        // Tuple fields are code, English name, regional name, unit, quantity, unit price and a
        // flat line discount.
        var items = new[]
        {
            ("ITM-001", "Office chair, ergonomic", "كرسي مكتب مريح", "PCS", 4m, 450m, 0m),
            ("ITM-014", "Standing desk 140 cm", "مكتب وقوف 140 سم", "PCS", 2m, 1250m, 100m),
            ("SRV-002", "Delivery and installation", "التوصيل والتركيب", "JOB", 1m, 350m, 0m),
        };
        var n = 0;
        var lines = new List<SampleItemLine>();
        foreach (var (code, name, regional, unit, qty, price, disc) in items)
        {
            // The discount is subtracted before tax, and tax is rounded to two places per line.
            // For example, the desk gives 2 × 1250 − 100 = 2400 taxable and 360 tax at 15%.
            var taxable = qty * price - disc;
            var tax = System.Math.Round(taxable * rate / 100m, 2);
            lines.Add(new SampleItemLine
            {
                ItemId = ++n, TaxId = 1, ItemCode = code, ItemName = name, UnitCode = unit, Qty = qty, Rate = price,
                Description = n == 2 ? "Oak top, white frame" : null,
                TaxName = $"VAT {rate:0.##}%", ItemRegionalName = regional, TaxRate = rate, LineAmount = qty * price,
                TotalDiscount = disc, LineTaxableAmount = taxable, LineTaxAmount = tax, LineAmountWithTax = taxable + tax
            });
        }
        doc.Details.AddRange(lines);
        // Sums over the nullable line amounts. At 15% this gives 4600 gross, 100 discount, 4550
        // taxable and 682.50 tax (270 + 360 + 52.50). At 5% the tax is 227.50.
        doc.TotalAmount = lines.Sum(l => l.LineAmount);
        doc.TotalDiscountAmount = lines.Sum(l => l.TotalDiscount);
        doc.TotalTaxableAmount = lines.Sum(l => l.LineTaxableAmount);
        doc.TotalTaxAmount = lines.Sum(l => l.LineTaxAmount);
        doc.RoundOffAmount = 0m;
        // Built from the header totals rather than by summing LineAmountWithTax; with round-off
        // fixed at 0 both give 5232.50 at 15%.
        doc.TotalAmountWithTax = doc.TotalTaxableAmount + doc.TotalTaxAmount;
        return doc;
    }

    /// <summary>
    /// Payment-voucher sample: detail rows plus the pre-built customer header/subtotal rows and summary
    /// rows (group layout for the group payment type, with three invoices across two customers).
    /// </summary>
    private static void FillPayment(SampleDocument doc, int vchTypeId, string currency)
    {
        // Fields shared by all three payment types, set before the vendor/customer split.
        doc.PayModeName = "Bank transfer";
        doc.RefNo = "TRF-552190";
        doc.RefDate = DateTime.Today;
        doc.BankCharges = 0m;
        doc.CreditApplied = 0m;
        doc.WriteOffAmount = 0m;

        // The vendor payment sample has no invoice lines. The 8500 paid splits into 8000 adjusted
        // and 500 excess.
        if (vchTypeId == PaymentVoucher)
        {
            doc.FullVchNo = "BP-00021";
            doc.VendorName = "Gulf Office Supplies";
            doc.VendorCode = "VEN-0007";
            doc.PaidFromAccName = "Bank - Current Account";
            doc.PayeeBank = "Riyad Bank";
            doc.AmountPaid = 8500m;
            doc.AmountAdjusted = 8000m;
            doc.ExcessAmount = 500m;
            return;
        }

        doc.FullVchNo = "IP-00063";
        doc.DepositAccName = "Bank - Current Account";
        doc.DrawerBank = "Al Rajhi Bank";
        // The group payment type shows both customers; an invoice payment shows only the first
        // customer's invoices.
        var group = vchTypeId == GroupPayment;
        doc.CustomerName = "Al Noor Trading LLC";
        doc.ReceivedFrom = group ? "Al Noor Group" : doc.CustomerName;
        doc.CustomerCount = group ? 2 : 1;
        doc.CancelledStamp = "";

        // Tuple fields are customer, invoice number, invoice age in days, invoice amount and paid
        // amount. Each due date falls 30 days after its invoice date.
        var invoices = new[]
        {
            ("Al Noor Trading LLC", "INV-00101", 40, 5232.50m, 5232.50m),
            ("Al Noor Trading LLC", "INV-00109", 25, 2070m, 1767.50m),
            ("Al Noor Retail", "INV-00114", 12, 3000m, 3000m),
        };
        var lines = new List<SamplePaymentLine>();
        // The non-group filter keeps the two Al Noor Trading LLC rows; group keeps all three in
        // this order, which the fixed indexes below rely on.
        foreach (var inv in invoices.Where(i => group || i.Item1 == doc.CustomerName))
        {
            lines.Add(new SamplePaymentLine
            {
                InvoiceFullVchNo = inv.Item2,
                InvoiceDate = DateTime.Today.AddDays(-inv.Item3),
                DueDate = DateTime.Today.AddDays(30 - inv.Item3),
                InvoiceAmount = inv.Item4,
                PaidAmount = inv.Item5,
                WriteOffAmount = 0m, WriteOffText = "",
            });
        }
        // Rows 0 and 1 belong to the first customer, with a header on row 0 and a subtotal of
        // 5232.50 + 1767.50 = 7000.00 on row 1. Row 2 carries both the header and a 3000.00
        // subtotal for the second customer.
        if (group)
        {
            lines[0].CustomerHeaderRow = SampleHeader("Al Noor Trading LLC", "CUS-0012");
            lines[1].CustomerSubtotalRow = SampleSubtotal(lines[0].PaidAmount!.Value + lines[1].PaidAmount!.Value);
            lines[2].CustomerHeaderRow = SampleHeader("Al Noor Retail", "CUS-0019");
            lines[2].CustomerSubtotalRow = SampleSubtotal(lines[2].PaidAmount!.Value);
        }

        doc.Details.AddRange(lines);
        // Received and adjusted are equal with no excess: 7000 for an invoice payment, 10000 for
        // the group payment.
        doc.AmountReceived = lines.Sum(d => d.PaidAmount);
        doc.AmountAdjusted = doc.AmountReceived;
        doc.ExcessAmount = 0m;
        // Summary rows are built only for the group layout; the N2 amounts follow the current
        // culture's number format.
        if (group)
            doc.SummaryRows = "<tr><td style=\"padding:3px 0; color:#666;\">Amount Received</td>"
                + $"<td style=\"padding:3px 0; text-align:right; font-weight:bold; font-size:14px;\">{doc.AmountReceived:N2} {currency}</td></tr>"
                + $"<tr><td style=\"padding:3px 0; color:#666;\">Applied to Invoices</td><td style=\"padding:3px 0; text-align:right;\">{doc.AmountAdjusted:N2}</td></tr>";

        // The header cell spans six columns, matching the subtotal row's five-column label plus
        // one amount cell.
        static string SampleHeader(string name, string code) =>
            $"<tr style=\"background:#f1f5f9;\"><td colspan=\"6\" style=\"padding:7px 8px; font-weight:bold;\">{name} "
            + $"<span style=\"font-weight:normal; color:#666;\">({code})</span></td></tr>";
        static string SampleSubtotal(decimal amount) =>
            "<tr><td colspan=\"5\" style=\"padding:5px 8px; text-align:right; color:#666; border-bottom:1px solid #ddd;\">Subtotal</td>"
            + $"<td style=\"padding:5px 8px; text-align:right; font-weight:bold; border-bottom:1px solid #ddd;\">{amount:N2}</td></tr>";
    }
}
