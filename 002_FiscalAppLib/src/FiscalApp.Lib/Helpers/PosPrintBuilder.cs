/*
 * Plain print models for the point-of-sale documents: the sales receipt, delivery slip, table
 * bill, kitchen order ticket and shift report. Every value is a ready-formatted string, so the
 * caller does all number and date formatting before filling them. Properties ending in Class carry
 * a CSS class for one section of the printed page. The kitchen ticket's defaults show that the
 * value "hide" marks a section to be left out. The receipt, delivery slip and bill share one line
 * model, PosReceiptPrintLine; the kitchen ticket and shift report each have their own.
 */
namespace FiscalApp.Lib.Helpers;

/// <summary>
/// Receipt model holding branding, document header, item lines, totals, payments and the QR image,
/// each as display text.
/// </summary>
public class PosReceiptPrint
{
    /// <summary>
    /// Raw logo bytes, the only member here without an initializer, so it stays null until the
    /// caller sets it; LogoBase64 is a separate member and is not derived from it in this class.
    /// </summary>
    public byte[] LogoImage { get; set; }
    public string LogoBase64 { get; set; } = "";
    public string LogoClass { get; set; } = "";
    public string CompanyName { get; set; } = "";
    public string CompanyNameRegional { get; set; } = "";
    public string CompanyNameRegionalClass { get; set; } = "";
    public string VatNumber { get; set; } = "";
    public string VatClass { get; set; } = "";
    public string BranchName { get; set; } = "";
    public string BranchAddress { get; set; } = "";
    public string BranchAddressClass { get; set; } = "";
    public string TerminalName { get; set; } = "";
    public string InvoiceNo { get; set; } = "";
    /// <summary>
    /// A string, not System.DateTime, because the timestamp arrives already formatted; inside this
    /// class the simple name DateTime refers to this property, not the type.
    /// </summary>
    public string DateTime { get; set; } = "";
    public string OrderNo { get; set; } = "";
    public string ServiceType { get; set; } = "";
    public string CashierName { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public string CustomerClass { get; set; } = "";
    public string ReprintClass { get; set; } = "";
    /// <summary>
    /// The English and regional titles default to the simplified tax invoice wording and can be
    /// overridden for each document.
    /// </summary>
    public string DocTitle { get; set; } = "Simplified Tax Invoice";
    public string DocTitleRegional { get; set; } = "فاتورة ضريبية مبسطة";
    public List<PosReceiptPrintLine> Details { get; set; } = new();

    /// <summary>
    /// Totals are preformatted text as well, so no arithmetic or rounding happens in this model.
    /// </summary>
    public string Subtotal { get; set; } = "";
    public string DiscountAmount { get; set; } = "";
    public string DiscountClass { get; set; } = "";
    public string TaxAmount { get; set; } = "";
    public string RoundOffAmount { get; set; } = "";
    public string RoundOffClass { get; set; } = "";
    public string TotalAmount { get; set; } = "";
    /// <summary>
    /// All payment rows come in as one string built by the caller, not as a list like Details.
    /// </summary>
    public string PaymentRows { get; set; } = "";
    public string ChangeGiven { get; set; } = "";
    public string ChangeClass { get; set; } = "";
    public string TipAmount { get; set; } = "";
    public string TipClass { get; set; } = "";
    /// <summary>
    /// Base64 PNG of the QR code, the form QrCodeHelper.GenerateQrImageBase64 returns; that method
    /// gives an empty string when its input is blank.
    /// </summary>
    public string QrCodeBase64 { get; set; } = "";
    public string QrClass { get; set; } = "";
}

/// <summary>
/// One item row, shared by the receipt, delivery slip and bill; RegionalClass and RowClass let the
/// caller style the regional text and the whole row separately.
/// </summary>
public class PosReceiptPrintLine
{
    public string Qty { get; set; } = "";
    public string Text { get; set; } = "";
    public string RegionalText { get; set; } = "";
    public string RegionalClass { get; set; } = "";
    public string Amount { get; set; } = "";
    public string RowClass { get; set; } = "";
}

// Delivery slip: the order header, the delivery details and the order lines.
public class PosDeliverySlipPrint
{
    public string CompanyName { get; set; } = "";
    public string BranchName { get; set; } = "";
    public string OrderNo { get; set; } = "";
    public string DateTime { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public string DeliveryPhone { get; set; } = "";
    public string DeliveryAddress { get; set; } = "";
    public string Note { get; set; } = "";
    public string NoteClass { get; set; } = "";
    public string PaymentText { get; set; } = "";
    public string TotalAmount { get; set; } = "";
    public List<PosReceiptPrintLine> Details { get; set; } = new();  // same line model the receipt uses
}

// The pre-payment table bill — branding, table / guests / waiter, then the same item rows as the receipt.
public class PosBillPrint
{
    public string CompanyName { get; set; } = "";
    public string CompanyNameRegional { get; set; } = "";
    public string CompanyNameRegionalClass { get; set; } = "";
    public string BranchName { get; set; } = "";
    public string TableName { get; set; } = "";
    public string OrderNo { get; set; } = "";
    public string Guests { get; set; } = "";
    public string WaiterName { get; set; } = "";
    public string DateTime { get; set; } = "";
    public string Subtotal { get; set; } = "";
    public string TaxAmount { get; set; } = "";
    public string RoundOffAmount { get; set; } = "";
    public string RoundOffClass { get; set; } = "";
    public string TotalAmount { get; set; } = "";
    public List<PosReceiptPrintLine> Details { get; set; } = new();
}

// Kitchen order ticket — printed to a station printer.
public class PosKotPrint
{
    /// <summary>
    /// The class that the kitchen ticket's void, table and note sections start with, so they stay
    /// hidden until the caller sets another class.
    /// </summary>
    private const string Hide = "hide";
    public string StationName { get; set; } = "";
    public string VoidClass { get; set; } = Hide;
    public string RoundText { get; set; } = "";
    /// <summary>
    /// Computed and not settable: it is derived through PosPrintHtmlBuilder.HideIf from whether
    /// RoundText is empty, so changing RoundText is the only way to change it.
    /// </summary>
    public string RoundClass => PosPrintHtmlBuilder.HideIf(string.IsNullOrEmpty(RoundText));
    public string OrderNo { get; set; } = "";
    public string ServiceType { get; set; } = "";
    public string TableName { get; set; } = "";
    public string TableClass { get; set; } = Hide;
    public string Guests { get; set; } = "";
    public string DateTime { get; set; } = "";
    public string TerminalName { get; set; } = "";
    public string WaiterName { get; set; } = "";
    public string Note { get; set; } = "";
    public string NoteClass { get; set; } = Hide;
    public List<PosKotPrintLine> Details { get; set; } = new();
}

/// <summary>
/// Kitchen line: it matches the receipt line but has no Amount member.
/// </summary>
public class PosKotPrintLine
{
    public string Qty { get; set; } = "";
    public string Text { get; set; } = "";
    public string RegionalText { get; set; } = "";
    public string RegionalClass { get; set; } = "";
    public string RowClass { get; set; } = "";
}

// Shift report — the shift's totals and cash count, then one row per tender.
public class PosShiftPrint
{
    public string Title { get; set; } = "";
    public string CompanyName { get; set; } = "";
    public string BranchName { get; set; } = "";
    public string TerminalName { get; set; } = "";
    public string UserName { get; set; } = "";
    public string OpenedAt { get; set; } = "";
    public string ClosedAt { get; set; } = "";
    /// <summary>
    /// The classes for the closed-at line, the refund block and the counted-cash block are set
    /// independently of the values they sit beside.
    /// </summary>
    public string ClosedClass { get; set; } = "";
    public string GeneratedAt { get; set; } = "";
    public string BillCount { get; set; } = "";
    public string SalesTotal { get; set; } = "";
    public string TaxTotal { get; set; } = "";
    public string DiscountTotal { get; set; } = "";
    public string RoundOffTotal { get; set; } = "";
    public string TipsTotal { get; set; } = "";
    public string RefundCount { get; set; } = "";
    public string RefundTotal { get; set; } = "";
    public string CashRefunds { get; set; } = "";
    public string RefundClass { get; set; } = "";
    public string OpeningFloat { get; set; } = "";
    public string CashSales { get; set; } = "";
    public string CashIn { get; set; } = "";
    public string CashOut { get; set; } = "";
    public string ExpectedCash { get; set; } = "";
    public string CashCounted { get; set; } = "";
    public string CashVariance { get; set; } = "";
    public string CountedClass { get; set; } = "";
    public List<PosShiftPrintLine> Details { get; set; } = new();
}

/// <summary>
/// One row per tender, with its count and amount as text.
/// </summary>
public class PosShiftPrintLine
{
    public string TenderName { get; set; } = "";
    public string Count { get; set; } = "";
    public string Amount { get; set; } = "";
}
