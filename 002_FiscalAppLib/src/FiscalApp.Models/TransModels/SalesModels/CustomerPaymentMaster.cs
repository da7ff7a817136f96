/*
 * Holds a customer receipt voucher: the amount received into a deposit account, its split across
 * invoices or opening balances in Allocations, and side amounts for credit applied, bank charges,
 * write-off and excess. ExcessToIncome is a flag stored beside ExcessAmount. VanId and
 * VanDaySessionId are nullable, so receipts without a van leave them null. Allocations has no
 * initializer and stays null until set.
 */
using FiscalApp.Models;

namespace FiscalApp.Models.TransModels.SalesModels
{
    public class CustomerPaymentMaster
    {
        public List<CustomerPaymentDetail> Allocations { get; set; }
        public decimal AmountAdjusted { get; set; }
        public decimal AmountReceived { get; set; }
        public decimal BankCharges { get; set; }
        public int? BankChargesAccId { get; set; }
        public int BranchId { get; set; }
        public string BranchName { get; set; }
        public decimal CreditApplied { get; set; }
        public string CurrencyCode { get; set; }
        public int CurrencyId { get; set; }
        public string CustomerCode { get; set; }
        public int CustomerId { get; set; }
        public string CustomerName { get; set; }
        public int DepositAccId { get; set; }
        public string DepositAccName { get; set; }
        public string? DrawerBank { get; set; }
        public decimal ExcessAmount { get; set; }
        public bool ExcessToIncome { get; set; }
        public decimal ExchangeRate { get; set; }
        public string? FullVchNo { get; set; }
        /// <summary>
        /// GroupReceiptId is a long while GroupReceiptMaster.Id is an int, so the int converts
        /// implicitly when it is assigned here.
        /// </summary>
        public long? GroupReceiptId { get; set; }
        public int Id { get; set; }
        public string Note { get; set; }
        public int PayModeId { get; set; }
        public string PayModeName { get; set; }
        public DateTime? RefDate { get; set; }
        public string? RefNo { get; set; }
        public CustomerPaymentStatus Status { get; set; }
        public int UserIdAdd { get; set; }
        public int? UserIdModify { get; set; }
        public int? VanDaySessionId { get; set; }
        public int? VanId { get; set; }
        public DateTime VchDateTime { get; set; }
        public int VchNo { get; set; }
        public int VchTypeId { get; set; }
        public int? WriteOffAccId { get; set; }
        public decimal WriteOffAmount { get; set; }
    }
}
