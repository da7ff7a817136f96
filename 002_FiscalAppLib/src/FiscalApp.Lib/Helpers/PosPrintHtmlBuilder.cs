/*
 * Turns POS records (receipts, table bills, delivery slips and shift reports) into flat print
 * models made of preformatted, HTML-encoded strings, and supplies the built-in HTML templates
 * those models fill. A caller picks a template, either DefaultTemplate or a custom one, and maps
 * its data with one of the From* methods or with Sample. Render then fills the template through
 * TemplateRenderer and wraps the result with Wrap. Optional sections are switched off by setting a
 * companion *Class property to the "hide" class, and that only works because Wrap's page shell
 * defines the matching rule. Sample runs fixed demo records through the same mappers, except the
 * kitchen and bar model, which it builds directly, so a template can be previewed without a sale.
 */
using System.Linq;
using System.Net;
using System.Text;
using FiscalApp.Lib.Services;
using FiscalApp.Models.PosModels;

namespace FiscalApp.Lib.Helpers;

/// <summary>
/// Builds the HTML document that Puppeteer converts to the receipt image. The same document is
/// used for the Print Preview dialog and for printing, so a designed/custom template looks the
/// same everywhere. Every placeholder is text the cashier typed — all values are HTML-encoded
/// before substitution.
/// </summary>
public static class PosPrintHtmlBuilder
{
    /// <summary>
    /// The value must match the .hide selector written into Wrap's stylesheet; changing one without
    /// the other leaves elements that callers meant to hide visible on paper.
    /// </summary>
    public const string Hide = "hide";   // CSS class that hides an empty placeholder's element

    /// <summary>Base stylesheet available to every default / custom template.</summary>
    private const string CommonStyle = @"<style>
.c { text-align: center; } .b { font-weight: bold; } .big { font-size: 1.4em; } .sm { font-size: .85em; }
.ar { direction: rtl; font-family: Tahoma, Arial, sans-serif; }
.row { display: flex; justify-content: space-between; gap: 8px; }
hr { border: 0; border-top: 2px dashed #000; margin: 8px 0; }
table { width: 100%; border-collapse: collapse; }
td { vertical-align: top; padding: 2px 0; }
.r { text-align: right; white-space: nowrap; padding-left: 8px; }
.q { width: 2.6em; white-space: nowrap; }
</style>";

    /// <summary>
    /// A null value becomes an empty string before encoding, so a missing field prints nothing
    /// instead of throwing. Characters such as &lt;, &gt; and &amp; become entities, so typed text
    /// cannot add markup to the template.
    /// </summary>
    internal static string Enc(string text) => WebUtility.HtmlEncode(text ?? "");
    /// <summary>
    /// The returned string lands inside a class attribute. For example, class="c sm {{VatClass}}"
    /// becomes class="c sm hide" when the condition is true. When it is false the element stays
    /// visible, because the empty string adds no class.
    /// </summary>
    internal static string HideIf(bool condition) => condition ? Hide : "";
    /// <summary>
    /// "N2" always shows two decimals with the current culture's group separator, so under an
    /// English culture 1234.5m prints "1,234.50" and 0m prints "0.00". Zero is still printed, which
    /// is why callers pair many amounts with a hide class.
    /// </summary>
    internal static string Num(decimal value) => value.ToString("N2");
    /// <summary>
    /// Whole quantities print without decimals and fractional ones with up to three, dropping
    /// trailing zeros. For example, 2.00m prints "2", 1.5m prints "1.5", and 0.1234m is rounded to
    /// "0.123".
    /// </summary>
    internal static string Qty(decimal value) => value == decimal.Round(value) ? value.ToString("0") : value.ToString("0.###");

    /// <summary>Wraps a rendered fragment in the device's page shell. The body is sized in CSS
    /// pixels (printable width × 96/25.4, the same way puppeteer's `width` mm is rendered) so the
    /// captured layout matches the printer's printable area.</summary>
    public static string Wrap(string content, int paperWidthMm)
    {
        // The body width comes from the same dot count the image encoder uses for this paper
        // width, so the rendered page is exactly as wide as the area the printer can place.
        var widthPx = EscPosImageEncoder.DotsForPaper(paperWidthMm);
        // The boundary is inclusive, so a 58 mm roll still takes the smaller size and 59 mm or
        // more switches to the larger one; an unexpected width such as 0 also falls into the
        // smaller size.
        var fontSize = paperWidthMm <= 58 ? 20 : 24;   // 24px fits a 76mm roll; 57mm is narrower
        // Braces inside the interpolated string are doubled so the CSS braces come out literally.
        // The .hide rule with !important is what gives every HideIf value its effect, so a
        // fragment rendered without this shell shows its hidden sections.
        return $@"<!DOCTYPE html>
<html><head><meta charset=""utf-8"">
<style>
html, body {{ margin: 0; padding: 0; background: #fff; color: #000; }}
body {{ width: {widthPx}px; box-sizing: border-box; padding: 0 4px; font-family: Arial, Tahoma, 'Segoe UI', sans-serif; font-size: {fontSize}px; line-height: 1.25; }}
.hide {{ display: none !important; }}
</style></head>
<body>{content}</body></html>";
    }

    /// <summary>Renders a single template (the one shown in Print Designer) with a print
    /// model.</summary>
    public static string Render(string templateHtml, object model, int paperWidthMm) =>
        Wrap(TemplateRenderer.Render(templateHtml, model, model, false), paperWidthMm);

    /// <summary>The built-in template for a print type.</summary>
    public static string DefaultTemplate(PosPrintType type)
    {
        // Every template starts with CommonStyle and may add its own style block. {{Name}}
        // placeholders take values from the print model, and {{#Details}}...{{/Details}} repeats
        // its row once per detail line, whose RowClass picks the main, child, check or subtotal
        // style. Kitchen and Bar share one template. The final arm, used for every type not
        // matched above, is the full tax receipt with logo, payment rows and QR image.
        string body = type switch
        {
            PosPrintType.Kitchen or PosPrintType.Bar => CommonStyle + @"<style>
.main td { font-size: 1.25em; font-weight: bold; padding-top: 6px; }
.child td { font-size: 1em; } .child .t { padding-left: 28px; }
</style>
<div class=""c b big"">{{StationName}}</div>
<div class=""c b big {{VoidClass}}"">*** VOID ***</div>
<div class=""c b {{RoundClass}}"">{{RoundText}}</div>
<hr>
<div class=""row b big""><span>Order #{{OrderNo}}</span><span>{{ServiceType}}</span></div>
<div class=""row b {{TableClass}}""><span>Table {{TableName}}</span><span>{{Guests}}</span></div>
<div class=""row sm""><span>{{DateTime}}</span><span>{{TerminalName}}</span></div>
<div class=""sm"">By: {{WaiterName}}</div>
<hr>
<table>
{{#Details}}<tr class=""{{RowClass}}""><td class=""q"">{{Qty}}</td><td class=""t"">{{Text}}<div class=""ar {{RegionalClass}}"">{{RegionalText}}</div></td></tr>{{/Details}}
</table>
<hr>
<div class=""b {{NoteClass}}"">Note: {{Note}}</div>",

            PosPrintType.Bill => CommonStyle + @"<style>
.child td { font-size: .85em; } .child .t { padding-left: 24px; }
.check td { font-weight: bold; padding-top: 8px; border-bottom: 1px solid #000; }
.subtotal td { font-weight: bold; padding-bottom: 6px; }
</style>
<div class=""c b big"">{{CompanyName}}</div>
<div class=""c b ar {{CompanyNameRegionalClass}}"">{{CompanyNameRegional}}</div>
<div class=""c sm"">{{BranchName}}</div>
<div class=""c b big"" style=""margin-top:6px"">BILL <span class=""ar"">الفاتورة</span></div>
<div class=""c sm"">Not a tax invoice. The tax invoice is given after payment.</div>
<hr>
<div class=""row b""><span>Table {{TableName}}</span><span>Order #{{OrderNo}}</span></div>
<div class=""row sm""><span>{{DateTime}}</span><span>{{Guests}}</span></div>
<div class=""sm"">Served by: {{WaiterName}}</div>
<hr>
<table>
{{#Details}}<tr class=""{{RowClass}}""><td class=""q"">{{Qty}}</td><td class=""t"">{{Text}}</td><td class=""r"">{{Amount}}</td></tr>{{/Details}}
</table>
<hr>
<table>
<tr><td>Total excl. VAT</td><td class=""r"">{{Subtotal}}</td></tr>
<tr><td>VAT <span class=""ar"">ضريبة القيمة المضافة</span></td><td class=""r"">{{TaxAmount}}</td></tr>
<tr class=""{{RoundOffClass}}""><td>Rounding</td><td class=""r"">{{RoundOffAmount}}</td></tr>
<tr class=""b big""><td>TOTAL <span class=""ar"">الإجمالي</span></td><td class=""r"">{{TotalAmount}}</td></tr>
</table>
<div class=""c sm"" style=""margin-top:8px"">Thank you! <span class=""ar"">شكراً لزيارتكم</span></div>",

            PosPrintType.Delivery => CommonStyle + @"<style>
.child td { font-size: .85em; } .child .t { padding-left: 24px; }
.box { border: 2px solid #000; padding: 6px; margin: 6px 0; }
</style>
<div class=""c b big"">DELIVERY <span class=""ar"">توصيل</span></div>
<div class=""c"">{{CompanyName}} · {{BranchName}}</div>
<div class=""c b big"">Order #{{OrderNo}}</div>
<div class=""c sm"">{{DateTime}}</div>
<div class=""box"">
<div class=""b big"">{{CustomerName}}</div>
<div class=""b"">{{DeliveryPhone}}</div>
<div>{{DeliveryAddress}}</div>
</div>
<div class=""b {{NoteClass}}"">Note: {{Note}}</div>
<hr>
<table>
{{#Details}}<tr class=""{{RowClass}}""><td class=""q"">{{Qty}}</td><td class=""t"">{{Text}}<div class=""ar sm {{RegionalClass}}"">{{RegionalText}}</div></td></tr>{{/Details}}
</table>
<hr>
<div class=""row b big""><span>{{PaymentText}}</span><span>{{TotalAmount}}</span></div>",

            PosPrintType.ShiftReport => CommonStyle + @"<div class=""c b big"">{{Title}}</div>
<div class=""c"">{{CompanyName}}</div>
<div class=""c sm"">{{BranchName}}</div>
<hr>
<div class=""row""><span>Cashier</span><span>{{UserName}}</span></div>
<div class=""row sm""><span>Opened</span><span>{{OpenedAt}}</span></div>
<div class=""row sm {{ClosedClass}}""><span>Closed</span><span>{{ClosedAt}}</span></div>
<div class=""row sm""><span>Printed</span><span>{{GeneratedAt}}</span></div>
<hr>
<table>
<tr><td>Bills</td><td class=""r"">{{BillCount}}</td></tr>
<tr class=""b""><td>Sales (incl. VAT)</td><td class=""r"">{{SalesTotal}}</td></tr>
<tr><td>VAT</td><td class=""r"">{{TaxTotal}}</td></tr>
<tr><td>Discounts</td><td class=""r"">{{DiscountTotal}}</td></tr>
<tr><td>Rounding</td><td class=""r"">{{RoundOffTotal}}</td></tr>
<tr><td>Tips</td><td class=""r"">{{TipsTotal}}</td></tr>
<tr class=""{{RefundClass}}""><td>Refunds ({{RefundCount}})</td><td class=""r"">-{{RefundTotal}}</td></tr>
</table>
<hr>
<div class=""b"">Payments</div>
<table>
{{#Details}}<tr><td>{{TenderName}} ({{Count}})</td><td class=""r"">{{Amount}}</td></tr>{{/Details}}
</table>
<hr>
<div class=""b"">Cash drawer</div>
<table>
<tr><td>Opening float</td><td class=""r"">{{OpeningFloat}}</td></tr>
<tr><td>Cash sales</td><td class=""r"">{{CashSales}}</td></tr>
<tr><td>Cash in</td><td class=""r"">{{CashIn}}</td></tr>
<tr class=""{{RefundClass}}""><td>Cash refunds</td><td class=""r"">-{{CashRefunds}}</td></tr>
<tr><td>Cash out</td><td class=""r"">-{{CashOut}}</td></tr>
<tr class=""b""><td>Expected cash</td><td class=""r"">{{ExpectedCash}}</td></tr>
<tr class=""{{CountedClass}}""><td>Counted</td><td class=""r"">{{CashCounted}}</td></tr>
<tr class=""b {{CountedClass}}""><td>Variance</td><td class=""r"">{{CashVariance}}</td></tr>
</table>",

            _ => CommonStyle + @"<style>
.logo { display: block; margin: 0 auto 6px; max-width: 60%; max-height: 160px; }
.qr { display: block; margin: 10px auto 4px; width: 230px; height: 230px; }
.child td { font-size: .85em; } .child .t { padding-left: 24px; }
</style>
<img class=""logo {{LogoClass}}"" src=""data:image/png;base64,{{LogoBase64}}"">
<div class=""c b big"">{{CompanyName}}</div>
<div class=""c b ar {{CompanyNameRegionalClass}}"">{{CompanyNameRegional}}</div>
<div class=""c sm"">{{BranchName}}</div>
<div class=""c sm {{BranchAddressClass}}"">{{BranchAddress}}</div>
<div class=""c sm {{VatClass}}"">VAT No. {{VatNumber}} <span class=""ar"">الرقم الضريبي</span></div>
<div class=""c b"" style=""margin-top:6px"">{{DocTitle}}<br><span class=""ar"">{{DocTitleRegional}}</span></div>
<div class=""c b {{ReprintClass}}"">*** REPRINT ***</div>
<hr>
<div class=""row""><span>{{InvoiceNo}}</span><span class=""b"">Order #{{OrderNo}}</span></div>
<div class=""row sm""><span>{{DateTime}}</span><span>{{ServiceType}}</span></div>
<div class=""sm"">Cashier: {{CashierName}} · {{TerminalName}}</div>
<div class=""sm {{CustomerClass}}"">Customer: {{CustomerName}}</div>
<hr>
<table>
{{#Details}}<tr class=""{{RowClass}}""><td class=""q"">{{Qty}}</td><td class=""t"">{{Text}}<div class=""ar sm {{RegionalClass}}"">{{RegionalText}}</div></td><td class=""r"">{{Amount}}</td></tr>{{/Details}}
</table>
<hr>
<table>
<tr><td>Total excl. VAT <span class=""ar"">الإجمالي غير شامل الضريبة</span></td><td class=""r"">{{Subtotal}}</td></tr>
<tr class=""{{DiscountClass}}""><td>Discount <span class=""ar"">الخصم</span></td><td class=""r"">-{{DiscountAmount}}</td></tr>
<tr><td>VAT <span class=""ar"">ضريبة القيمة المضافة</span></td><td class=""r"">{{TaxAmount}}</td></tr>
<tr class=""{{RoundOffClass}}""><td>Rounding</td><td class=""r"">{{RoundOffAmount}}</td></tr>
<tr class=""b big""><td>TOTAL <span class=""ar"">الإجمالي</span></td><td class=""r"">{{TotalAmount}}</td></tr>
</table>
<hr>
<table>
{{PaymentRows}}
<tr class=""{{ChangeClass}}""><td>Change <span class=""ar"">الباقي</span></td><td class=""r"">{{ChangeGiven}}</td></tr>
<tr class=""{{TipClass}}""><td>Tip</td><td class=""r"">{{TipAmount}}</td></tr>
</table>
<img class=""qr {{QrClass}}"" src=""data:image/png;base64,{{QrCodeBase64}}"">
<div class=""c sm"" style=""margin-top:6px"">Thank you! <span class=""ar"">شكراً لزيارتكم</span></div>",
        };
        // The template is returned with its placeholders still literal; they are only filled when
        // Render is given this string and a matching model.
        return body;
    }

    /// <summary>
    /// Maps a finished receipt into the model for the final template arm. Text fields are encoded,
    /// money goes through Num, and each optional block gets a hide class depending on whether its
    /// value is blank or zero. isReprint only toggles the REPRINT banner. The logo bytes are kept
    /// as given and also converted to Base64 for the img data URI, with the image hidden when there
    /// are none.
    /// </summary>
    public static PosReceiptPrint FromReceipt(PosReceipt r, byte[] logo, bool isReprint)
    {
        // Payment rows are assembled here as finished HTML because the template inserts
        // {{PaymentRows}} as one block. For the same reason the tender name is encoded at this
        // point rather than as a separate model field.
        var payments = new StringBuilder();
        // Each payment adds one row in list order, so a split of Cash 30.00 and Card 22.50 gives
        // two rows. With no payments the block is empty, and only the change and tip rows remain,
        // if they are not hidden.
        foreach (var p in r.Payments)
            payments.Append($"<tr><td>{Enc(p.TenderName)}</td><td class=\"r\">{Num(p.Amount)}</td></tr>");

        // Receipt lines keep their quantity even on child rows, unlike the bill and delivery
        // mappings. The date is formatted from VchDateTime as stored, with no UTC offset added.
        // Child lines with a zero amount get an empty amount cell so free modifiers show no price,
        // while priced ones, such as a 4.00 add-on, keep it. DiscountClass, ChangeClass and
        // TipClass hide their rows only at exactly zero.
        return new PosReceiptPrint
        {
            LogoImage = logo,
            LogoBase64 = logo != null && logo.Length > 0 ? System.Convert.ToBase64String(logo) : "",
            LogoClass = HideIf(logo == null || logo.Length == 0),
            CompanyName = Enc(r.CompanyName),
            CompanyNameRegional = Enc(r.CompanyNameRegional),
            CompanyNameRegionalClass = HideIf(string.IsNullOrWhiteSpace(r.CompanyNameRegional)),
            VatNumber = Enc(r.VatNumber),
            VatClass = HideIf(string.IsNullOrWhiteSpace(r.VatNumber)),
            BranchName = Enc(r.BranchName),
            BranchAddress = Enc(r.BranchAddress),
            BranchAddressClass = HideIf(string.IsNullOrWhiteSpace(r.BranchAddress)),
            TerminalName = Enc(r.TerminalName),
            InvoiceNo = Enc(r.FullVchNo),
            DateTime = r.VchDateTime.ToString("dd/MM/yyyy HH:mm"),
            OrderNo = r.OrderNo.ToString(),
            ServiceType = r.ServiceType == PosServiceType.DineIn ? "Dine-in" : "Take away",
            CashierName = Enc(r.CashierName),
            CustomerName = Enc(r.CustomerName),
            CustomerClass = HideIf(string.IsNullOrWhiteSpace(r.CustomerName)),
            ReprintClass = HideIf(!isReprint),
            DocTitle = r.IsCreditNote ? "Simplified Credit Note (Refund)" : "Simplified Tax Invoice",
            DocTitleRegional = r.IsCreditNote ? "إشعار دائن مبسط" : "فاتورة ضريبية مبسطة",
            Subtotal = Num(r.TaxableAmount),
            DiscountAmount = Num(r.DiscountAmount),
            DiscountClass = HideIf(r.DiscountAmount == 0m),
            TaxAmount = Num(r.TaxAmount),
            RoundOffAmount = Num(r.RoundOffAmount),
            RoundOffClass = HideIf(r.RoundOffAmount == 0m),
            TotalAmount = Num(r.TotalAmount),
            PaymentRows = payments.ToString(),
            ChangeGiven = Num(r.ChangeGiven),
            ChangeClass = HideIf(r.ChangeGiven == 0m),
            TipAmount = Num(r.TipAmount),
            TipClass = HideIf(r.TipAmount == 0m),
            QrCodeBase64 = r.QrCodeBase64 ?? "",
            QrClass = HideIf(string.IsNullOrEmpty(r.QrCodeBase64)),
            Details = r.Lines.Select(l => new PosReceiptPrintLine
            {
                Qty = Qty(l.Qty),
                Text = Enc(l.Text),
                RegionalText = Enc(l.RegionalText),
                RegionalClass = HideIf(string.IsNullOrWhiteSpace(l.RegionalText)),
                Amount = l.IsChild && l.Amount == 0 ? "" : Num(l.Amount),
                RowClass = l.IsChild ? "child" : "main",
            }).ToList(),
        };
    }

    /// <summary>
    /// Flattens every check of a table bill into one detail list for the Bill template. The footer
    /// totals come from the bill's own amounts, not from adding up the checks. utcOffsetMinutes
    /// shifts PrintedAt before formatting, so an offset of 180 turns 09:15 into 12:15.
    /// </summary>
    public static PosBillPrint FromBill(PosBill bill, int utcOffsetMinutes)
    {
        // A single ordered list is built by hand because header, item and subtotal rows must
        // interleave check by check, which one Select could not produce.
        var lines = new System.Collections.Generic.List<PosReceiptPrintLine>();
        // Headers and per-check subtotals appear only when there are two or more checks. A
        // single-check bill prints its lines alone, and a bill with no checks leaves the item
        // table empty.
        bool showCheckHeaders = bill.Checks.Count > 1;
        foreach (var c in bill.Checks)
        {
            // The header row carries only text. Its Qty and Amount are left unset, and its "check"
            // class gets the bold, underlined style defined in the Bill template.
            if (showCheckHeaders)
                lines.Add(new PosReceiptPrintLine { Text = $"Check {c.CheckNo}", RowClass = "check" });
            // Child lines get a blank quantity so modifiers sit under their parent without a
            // number, and a zero-priced child also gets a blank amount. Item lines have no
            // regional text here because the Bill template has no column for it.
            lines.AddRange(c.Lines.Select(l => new PosReceiptPrintLine
            {
                Qty = l.IsChild ? "" : Qty(l.Qty),
                Text = Enc(l.Text),
                Amount = l.IsChild && l.Amount == 0 ? "" : Num(l.Amount),
                RowClass = l.IsChild ? "child" : "main",
            }));
            // The closing row for each check shows that check's TotalAmount. For example, checks
            // of 70.00 and 35.50 yield "Check 1 total 70.00" and "Check 2 total 35.50" after their
            // items.
            if (showCheckHeaders)
                lines.Add(new PosReceiptPrintLine { Text = $"Check {c.CheckNo} total", Amount = Num(c.TotalAmount), RowClass = "subtotal" });
        }
        // Guests prints as "3 guest(s)" for 3 and as nothing for zero or fewer. The rounding row
        // is hidden only when the round-off is exactly zero.
        return new PosBillPrint
        {
            CompanyName = Enc(bill.CompanyName),
            CompanyNameRegional = Enc(bill.CompanyNameRegional),
            CompanyNameRegionalClass = HideIf(string.IsNullOrWhiteSpace(bill.CompanyNameRegional)),
            BranchName = Enc(bill.BranchName),
            TableName = Enc(bill.TableName),
            OrderNo = bill.OrderNo.ToString(),
            Guests = bill.Guests > 0 ? $"{bill.Guests} guest(s)" : "",
            WaiterName = Enc(bill.WaiterName),
            DateTime = bill.PrintedAt.AddMinutes(utcOffsetMinutes).ToString("dd/MM/yyyy HH:mm"),
            Subtotal = Num(bill.TaxableAmount),
            TaxAmount = Num(bill.TaxAmount),
            RoundOffAmount = Num(bill.RoundOffAmount),
            RoundOffClass = HideIf(bill.RoundOffAmount == 0m),
            TotalAmount = Num(bill.TotalAmount),
            Details = lines,
        };
    }

    /// <summary>
    /// Delivery lines set no Amount because the delivery template has no amount column; only the
    /// slip's TotalAmount is printed. Regional text is hidden on every child line and wherever it
    /// is blank. PaymentText reads PAID or TO COLLECT depending on IsPaid, and the note block hides
    /// when the note is blank. The creation time gets the same minute offset as the bill.
    /// </summary>
    public static PosDeliverySlipPrint FromDeliverySlip(PosDeliverySlip s, int utcOffsetMinutes) => new()
    {
        CompanyName = Enc(s.CompanyName),
        BranchName = Enc(s.BranchName),
        OrderNo = s.OrderNo.ToString(),
        DateTime = s.CreatedAt.AddMinutes(utcOffsetMinutes).ToString("dd/MM/yyyy HH:mm"),
        CustomerName = Enc(s.CustomerName),
        DeliveryPhone = Enc(s.DeliveryPhone),
        DeliveryAddress = Enc(s.DeliveryAddress),
        Note = Enc(s.Note),
        NoteClass = HideIf(string.IsNullOrWhiteSpace(s.Note)),
        PaymentText = s.IsPaid ? "PAID" : "TO COLLECT",
        TotalAmount = Num(s.TotalAmount),
        Details = s.Lines.Select(l => new PosReceiptPrintLine
        {
            Qty = l.IsChild ? "" : Qty(l.Qty),
            Text = Enc(l.Text),
            RegionalText = Enc(l.RegionalText),
            RegionalClass = HideIf(l.IsChild || string.IsNullOrWhiteSpace(l.RegionalText)),
            RowClass = l.IsChild ? "child" : "main",
        }).ToList(),
    };

    /// <summary>
    /// Builds the X or Z shift report. Company and terminal names come in as arguments rather than
    /// from the report. The shift status alone picks the title and decides whether the closing
    /// time, counted cash and variance rows show. Every timestamp gets the same minute offset.
    /// </summary>
    public static PosShiftPrint FromShiftReport(PosShiftReport report, string companyName, string terminalName, int utcOffsetMinutes)
    {
        // Any status other than Closed counts as open, so an open shift prints as an X report with
        // its Closed, Counted and Variance rows hidden.
        bool closed = report.Shift.Status == PosShiftStatus.Closed;
        // A missing ClosedAt becomes an empty string, and missing counted cash or variance prints
        // 0.00, although those rows are hidden on an open shift anyway. RefundClass hides both the
        // refunds row and the cash refunds row when RefundCount is zero. Each tender row shows its
        // amount plus tips, so Cash 2210.50 with 10.00 in tips prints 2,220.50 under an English
        // culture.
        return new PosShiftPrint
        {
            Title = closed ? "Z REPORT" : "X REPORT",
            CompanyName = Enc(companyName),
            BranchName = Enc(report.Shift.BranchName),
            TerminalName = Enc(terminalName),
            UserName = Enc(report.Shift.UserName),
            OpenedAt = report.Shift.OpenedAt.AddMinutes(utcOffsetMinutes).ToString("dd/MM/yyyy HH:mm"),
            ClosedAt = report.Shift.ClosedAt?.AddMinutes(utcOffsetMinutes).ToString("dd/MM/yyyy HH:mm") ?? "",
            ClosedClass = HideIf(!closed),
            GeneratedAt = report.GeneratedAt.AddMinutes(utcOffsetMinutes).ToString("dd/MM/yyyy HH:mm"),
            BillCount = report.BillCount.ToString(),
            SalesTotal = Num(report.SalesTotal),
            TaxTotal = Num(report.TaxTotal),
            DiscountTotal = Num(report.DiscountTotal),
            RoundOffTotal = Num(report.RoundOffTotal),
            TipsTotal = Num(report.TipsTotal),
            RefundCount = report.RefundCount.ToString(),
            RefundTotal = Num(report.RefundTotal),
            CashRefunds = Num(report.CashRefunds),
            RefundClass = HideIf(report.RefundCount == 0),
            OpeningFloat = Num(report.Shift.OpeningFloat),
            CashSales = Num(report.CashSales),
            CashIn = Num(report.CashIn),
            CashOut = Num(report.CashOut),
            ExpectedCash = Num(report.ExpectedCash),
            CashCounted = Num(report.Shift.CashCounted ?? 0),
            CashVariance = Num(report.Shift.CashVariance ?? 0),
            CountedClass = HideIf(!closed),
            Details = report.Tenders.Select(t => new PosShiftPrintLine
            {
                TenderName = Enc(t.TenderName),
                Count = t.Count.ToString(),
                Amount = Num(t.Amount + t.Tips),
            }).ToList(),
        };
    }

    /// <summary>Renders a sample copy of a print document with dummy values — used to preview a
    /// template or design without needing a real sale on the POS.</summary>
    public static object Sample(PosPrintType type, byte[] logo) => type switch
    {
        PosPrintType.Delivery => FromDeliverySlip(new PosDeliverySlip
        {
            CompanyName = "My Coffee Company", BranchName = "Main Branch", OrderNo = 112, CreatedAt = System.DateTime.Now,
            CustomerName = "Ahmed Ali", DeliveryPhone = "0550000000", DeliveryAddress = "Building 12, Olaya Street, Riyadh",
            Note = "Ring the bell twice", TotalAmount = 64.50m, IsPaid = false,
            Lines = new() {
                new PosReceiptLine { Text = "Beef Burger - Large", RegionalText = "برجر لحم - كبير", Qty = 2 },
                new PosReceiptLine { Text = "+ Extra cheese", Qty = 2, IsChild = true },
                new PosReceiptLine { Text = "Cola", Qty = 2 },
            },
        }, 0),
        PosPrintType.Bill => FromBill(new PosBill
        {
            CompanyName = "My Coffee Company", CompanyNameRegional = "شركة قهوتي", BranchName = "Main Branch", OrderNo = 57,
            TableName = "T4", Guests = 3, WaiterName = "Sara", PrintedAt = System.DateTime.Now,
            // 70 = 60.87 taxable + 9.13 VAT — a self-consistent inclusive pair.
            Checks = new() { new PosBillCheck { CheckNo = 1, TaxableAmount = 60.87m, TaxAmount = 9.13m, TotalAmount = 70m, Lines = new() {
                new PosReceiptLine { Text = "Beef Burger - Large", Qty = 2, Amount = 64 },
                new PosReceiptLine { Text = "+ Extra cheese", Qty = 2, Amount = 6, IsChild = true },
            } } },
        }, 0),
        PosPrintType.Kitchen or PosPrintType.Bar => new PosKotPrint
        {
            StationName = "KITCHEN", VoidClass = HideIf(type != PosPrintType.Bar), RoundText = "Round 2", OrderNo = "57",
            ServiceType = "Dine-in", TableName = "T4", TableClass = "", Guests = "3 guests",
            DateTime = System.DateTime.Now.ToString("dd/MM/yyyy HH:mm"), TerminalName = "Counter 1", WaiterName = "Sara",
            Note = "Allergy: nuts", NoteClass = "",
            Details = new() {
                new PosKotPrintLine { Qty = "2", Text = "Beef Burger - Large", RegionalText = "برجر لحم - كبير", RowClass = "main" },
                new PosKotPrintLine { Qty = "", Text = "+ Extra cheese", RowClass = "child", RegionalClass = Hide },
                new PosKotPrintLine { Qty = "", Text = "No onion", RowClass = "child", RegionalClass = Hide },
                new PosKotPrintLine { Qty = "1", Text = "Chicken Wrap", RegionalText = "راب دجاج", RowClass = "main" },
            },
        },
        PosPrintType.ShiftReport => FromShiftReport(new PosShiftReport
        {
            Shift = new PosShift { UserName = "Sara", BranchName = "Main Branch", OpenedAt = System.DateTime.Now.AddHours(-8), OpeningFloat = 500m, Status = PosShiftStatus.Open },
            BillCount = 84, SalesTotal = 4325.50m, TaxTotal = 564.20m, RoundOffTotal = -0.35m, TipsTotal = 40m,
            Tenders = new() {
                new PosShiftTenderLine { TenderName = "Cash", Count = 51, Amount = 2210.50m, Tips = 10m },
                new PosShiftTenderLine { TenderName = "Mada", Count = 33, Amount = 2115, Tips = 30m },
            },
            CashSales = 2220.50m, CashIn = 0, CashOut = 150m, GeneratedAt = System.DateTime.Now,
        }, "My Coffee Company", "Counter 1", 0),
        _ => FromReceipt(new PosReceipt   // Receipt
        {
            CompanyName = "My Coffee Company", CompanyNameRegional = "شركة قهوتي", VatNumber = "300000000000003",
            BranchName = "Main Branch", BranchAddress = "King Fahd Road, Riyadh",
            TerminalName = "Counter 1", FullVchNo = "BAR-000123", VchDateTime = System.DateTime.Now,
            OrderNo = 57, ServiceType = PosServiceType.TakeAway, CashierName = "Sara",
            Lines = new() {
                new PosReceiptLine { Text = "Cappuccino - Large", RegionalText = "كابتشينو - كبير", Qty = 2, Amount = 36 },
                new PosReceiptLine { Text = "+ Oat milk", Qty = 2, Amount = 4, IsChild = true },
                new PosReceiptLine { Text = "Chocolate Croissant", RegionalText = "كرواسون شوكولاتة", Qty = 1, Amount = 12.50m },
            },
            TaxableAmount = 45.65m, TaxAmount = 6.85m, TotalAmount = 52.50m,
            Payments = new() { new PosReceiptPayment { TenderName = "Cash", Amount = 52.50m } },
            ChangeGiven = 47.50m,
        }, logo, false),
    };
}
