/*
 * A fund transfer voucher moving Amount from FromAccId to ToAccId within a branch, with voucher
 * numbering, status, cancel reason and audit fields.
 */
using FiscalApp.Models;

namespace FiscalApp.Models.TransModels.FinancialModels
{
    public class FundTransferMaster
    {
        public decimal Amount { get; set; }
        public int BranchId { get; set; }
        public string? BranchName { get; set; }
        public string? CancelReason { get; set; }
        public DateTime CreatedAt { get; set; }
        public int FromAccId { get; set; }
        public string? FromAccName { get; set; }
        /// <summary>
        /// A nullable string held apart from the numeric VchNo and VchTypeId.
        /// </summary>
        public string? FullVchNo { get; set; }
        public int Id { get; set; }
        public string Note { get; set; }
        public string RefNumber { get; set; }
        public FundTransferStatus Status { get; set; }
        public int ToAccId { get; set; }
        public string? ToAccName { get; set; }
        public int UserIdAdd { get; set; }
        /// <summary>
        /// Nullable, unlike UserIdAdd, so a transfer can have no modifying user.
        /// </summary>
        public int? UserIdModify { get; set; }
        public DateTime VchDateTime { get; set; }
        public int VchNo { get; set; }
        public int VchTypeId { get; set; }
    }
}
