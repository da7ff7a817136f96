/*
 * A bank deposit header with its detail lines: amounts moved into the bank account ToBankAccId,
 * with an optional cash-back account and amount.
 */
using FiscalApp.Models;

namespace FiscalApp.Models.TransModels.FinancialModels
{
    public class BankDepositMaster
    {
        public int BranchId { get; set; }
        public string? BranchName { get; set; }
        public string? CancelReason { get; set; }
        public int? CashBackAccId { get; set; }
        public string? CashBackAccName { get; set; }
        public decimal CashBackAmount { get; set; }
        public DateTime CreatedAt { get; set; }
        /// <summary>
        /// Not initialised, so null until assigned.
        /// </summary>
        public List<BankDepositDetail> Details { get; set; }
        /// <summary>
        /// A nullable string held apart from the numeric VchNo and VchTypeId.
        /// </summary>
        public string? FullVchNo { get; set; }
        public int Id { get; set; }
        /// <summary>
        /// Stored beside TotalAmount and CashBackAmount, not computed here, so whoever fills the
        /// header keeps the three consistent.
        /// </summary>
        public decimal NetDepositedAmount { get; set; }
        public string Note { get; set; }
        public BankDepositStatus Status { get; set; }
        public int ToBankAccId { get; set; }
        public string? ToBankAccName { get; set; }
        public decimal TotalAmount { get; set; }
        public int UserIdAdd { get; set; }
        public int? UserIdModify { get; set; }
        public DateTime VchDateTime { get; set; }
        public int VchNo { get; set; }
        public int VchTypeId { get; set; }
    }
}
