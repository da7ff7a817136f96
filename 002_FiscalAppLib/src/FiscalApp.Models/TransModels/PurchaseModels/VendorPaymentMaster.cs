/*
 * Holds a vendor payment voucher: the amount paid from an account, its split across bills in
 * Allocations, and side amounts for credit applied, bank charges, write-off and excess.
 * BankChargesAccId and WriteOffAccId are nullable, and the class itself does not pair any amount
 * with its account. Allocations has no initializer and stays null until set.
 */
using FiscalApp.Models;
using FiscalApp.Models.TransModels.FinancialModels;

namespace FiscalApp.Models.TransModels.PurchaseModels
{
    public class VendorPaymentMaster
    {
        public List<VendorPaymentDetail> Allocations { get; set; }
        public decimal AmountAdjusted { get; set; }
        public decimal AmountPaid { get; set; }
        public decimal BankCharges { get; set; }
        public int? BankChargesAccId { get; set; }
        public int BranchId { get; set; }
        public decimal CreditApplied { get; set; }
        public string CurrencyCode { get; set; }
        public int CurrencyId { get; set; }
        public decimal ExcessAmount { get; set; }
        /// <summary>
        /// A new instance starts with ExchangeRate at zero, not one, because decimal defaults to 0.
        /// </summary>
        public decimal ExchangeRate { get; set; }
        public string? FullVchNo { get; set; }
        public int Id { get; set; }
        public string Note { get; set; }
        public int PaidFromAccId { get; set; }
        public string PaidFromAccName { get; set; }
        public int PayModeId { get; set; }
        public string PayModeName { get; set; }
        public string? PayeeBank { get; set; }
        public DateTime? RefDate { get; set; }
        public string? RefNo { get; set; }
        public VendorPaymentStatus Status { get; set; }
        public int UserIdAdd { get; set; }
        public int? UserIdModify { get; set; }
        public DateTime VchDateTime { get; set; }
        public int VchNo { get; set; }
        public int VchTypeId { get; set; }
        public string VendorCode { get; set; }
        public int VendorId { get; set; }
        public string VendorName { get; set; }
        public int? WriteOffAccId { get; set; }
        public decimal WriteOffAmount { get; set; }
    }
}
