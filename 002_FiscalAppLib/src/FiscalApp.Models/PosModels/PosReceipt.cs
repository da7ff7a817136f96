/*
 * The data a receipt is printed from: company names, branch, VAT number, voucher number and time,
 * terminal, cashier and customer, followed by the lines, payments and money totals. IsCreditNote
 * flags a credit note, and it uses the same fields as a sale receipt. QrCodeBase64 holds an
 * optional QR image as Base64 text. Lines and Payments start as empty lists, so a receipt with
 * nothing added prints no rows.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosReceipt
    {
        public string BranchAddress { get; set; }
        public string BranchName { get; set; }
        public string CashierName { get; set; }
        public decimal ChangeGiven { get; set; }
        public string CompanyName { get; set; }
        public string CompanyNameRegional { get; set; }
        public string CustomerName { get; set; }
        public decimal DiscountAmount { get; set; }
        public string FullVchNo { get; set; }
        public bool IsCreditNote { get; set; }
        public List<PosReceiptLine> Lines { get; set; } = new();
        public int OrderNo { get; set; }
        public List<PosReceiptPayment> Payments { get; set; } = new();
        public string? QrCodeBase64 { get; set; }
        public decimal RoundOffAmount { get; set; }
        public PosServiceType ServiceType { get; set; }
        public decimal TaxAmount { get; set; }
        public decimal TaxableAmount { get; set; }
        public string TerminalName { get; set; }
        public decimal TipAmount { get; set; }
        public decimal TotalAmount { get; set; }
        public string VatNumber { get; set; }
        public DateTime VchDateTime { get; set; }
    }
}
