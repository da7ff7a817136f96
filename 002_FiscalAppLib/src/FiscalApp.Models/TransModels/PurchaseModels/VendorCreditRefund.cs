/*
 * Holds a vendor credit refund voucher with the vendor, the refund amount, the id of the account
 * it is paid from, its status and voucher numbering. FullVchNo is nullable; the other strings are
 * not.
 */
using FiscalApp.Models;

namespace FiscalApp.Models.TransModels.PurchaseModels
{
    public class VendorCreditRefund
    {
        public int BranchId { get; set; }
        public string? FullVchNo { get; set; }
        public int Id { get; set; }
        public string Note { get; set; }
        public int PaidFromAccId { get; set; }
        public decimal RefundAmount { get; set; }
        public VendorCreditRefundStatus Status { get; set; }
        public int UserIdAdd { get; set; }
        public DateTime VchDateTime { get; set; }
        public int VchNo { get; set; }
        public int VchTypeId { get; set; }
        public int VendorId { get; set; }
        public string VendorName { get; set; }
    }
}
