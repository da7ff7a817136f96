/*
 * Holds one receipt that covers several customers: the received amount, the deposit account,
 * per-customer lines, and side amounts for bank charges, write-off and excess. The excess can be
 * tied to one customer through ExcessCustomerId. CustomerCount and SummaryRows are stored fields
 * and are not computed from Lines.
 */
using FiscalApp.Models;
using FiscalApp.Models.TransModels.FinancialModels;

namespace FiscalApp.Models.TransModels.SalesModels
{
    public class GroupReceiptMaster
    {
        public decimal AmountAdjusted { get; set; }
        public decimal AmountReceived { get; set; }
        public decimal BankCharges { get; set; }
        public int? BankChargesAccId { get; set; }
        public int BranchId { get; set; }
        public string BranchName { get; set; }
        public string CancelledStamp { get; set; }
        public int? ClientGroupId { get; set; }
        public string? ClientGroupName { get; set; }
        public string? CurrencyCode { get; set; }
        public int CurrencyId { get; set; }
        public int CustomerCount { get; set; }
        public int DepositAccId { get; set; }
        public string DepositAccName { get; set; }
        /// <summary>
        /// Returns the same list object as Lines and has no setter. It is null whenever Lines is
        /// null, and adding to it changes Lines.
        /// </summary>
        public List<GroupReceiptLine> Details => Lines;
        public string DrawerBank { get; set; }
        public decimal ExcessAmount { get; set; }
        public int? ExcessCustomerId { get; set; }
        public string? ExcessCustomerName { get; set; }
        public bool ExcessToIncome { get; set; }
        public decimal ExchangeRate { get; set; }
        public string? FullVchNo { get; set; }
        public int Id { get; set; }
        public List<GroupReceiptLine> Lines { get; set; }
        public string? Note { get; set; }
        public int PayModeId { get; set; }
        public string PayModeName { get; set; }
        public DateTime? RefDate { get; set; }
        public string? RefNo { get; set; }
        /// <summary>
        /// Uses the same status enum as CustomerPaymentMaster.
        /// </summary>
        public CustomerPaymentStatus Status { get; set; }
        public string SummaryRows { get; set; }
        public int UserIdAdd { get; set; }
        public int? UserIdModify { get; set; }
        public DateTime VchDateTime { get; set; }
        public int VchNo { get; set; }
        public int VchTypeId { get; set; }
        public int? WriteOffAccId { get; set; }
        public decimal WriteOffAmount { get; set; }
    }
}
