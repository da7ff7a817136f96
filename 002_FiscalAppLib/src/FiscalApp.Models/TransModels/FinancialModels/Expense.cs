/*
 * An expense voucher: an amount charged to an expense account and paid from another account, with
 * optional tax, vendor, client, project and attachment. Several links appear as an id, a display
 * name and sometimes a loaded object (ExpenseAccount, PaidAccount, Vendor, Client, SelectedTax),
 * and nothing in this class ties these together, so whoever fills it sets each form it needs.
 */
using FiscalApp.Models;
using FiscalApp.Models.MasterModels;

namespace FiscalApp.Models.TransModels.FinancialModels
{
    public class Expense
    {
        public decimal Amount { get; set; }
        /// <summary>
        /// Attachment content held as a string with its file name and type; ReceiptFileUrl is a
        /// separate field.
        /// </summary>
        public string AttachmentData { get; set; }
        public string AttachmentFileName { get; set; }
        public string AttachmentFileType { get; set; }
        public int BranchId { get; set; }
        public string? BranchName { get; set; }
        public string? CancelReason { get; set; }
        public Client? Client { get; set; }
        public int? ClientId { get; set; }
        public string? ClientName { get; set; }
        public DateTime CreatedAt { get; set; }
        public string? CurrencyCode { get; set; }
        public int CurrencyId { get; set; }
        /// <summary>
        /// Kept with CurrencyId and CurrencyCode; this class converts no amounts.
        /// </summary>
        public decimal ExchangeRate { get; set; }
        public int ExpenseAccId { get; set; }
        public string? ExpenseAccName { get; set; }
        public string? ExpenseAccNumber { get; set; }
        public Account ExpenseAccount { get; set; }
        public string FullVchNo { get; set; }
        public int Id { get; set; }
        public bool IsBillable { get; set; }
        public string Narration { get; set; }
        public int PaidAccId { get; set; }
        public string? PaidAccName { get; set; }
        public string? PaidAccNumber { get; set; }
        public Account PaidAccount { get; set; }
        public int? ProjectId { get; set; }
        public string? ProjectName { get; set; }
        public string ReceiptFileUrl { get; set; }
        public string RefNumber { get; set; }
        /// <summary>
        /// A nullable object beside the nullable TaxId and TaxName.
        /// </summary>
        public TaxTemplate? SelectedTax { get; set; }
        public ExpenseStatus Status { get; set; }
        public decimal TaxAmount { get; set; }
        public int? TaxId { get; set; }
        public string? TaxName { get; set; }
        /// <summary>
        /// Stored, not computed from Amount and TaxAmount here.
        /// </summary>
        public decimal TotalAmount { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public int UserIdAdd { get; set; }
        public int? UserIdModify { get; set; }
        public DateTime VchDateTime { get; set; }
        public int VchNo { get; set; }
        public int VchTypeId { get; set; }
        public Client? Vendor { get; set; }
        /// <summary>
        /// A non-nullable int while Vendor is nullable, so a VendorId of 0 can sit beside a null
        /// Vendor object.
        /// </summary>
        public int VendorId { get; set; }
        public string? VendorName { get; set; }
    }
}
