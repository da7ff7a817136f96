/*
 * Holds a customer credit refund voucher with the customer, the refund amount, the id of the
 * account it is paid from, its status and voucher numbering. FullVchNo alone among its strings is
 * nullable.
 */
using FiscalApp.Models;

namespace FiscalApp.Models.TransModels.SalesModels
{
    public class CustomerCreditRefund
    {
        public int BranchId { get; set; }
        public int CustomerId { get; set; }
        public string CustomerName { get; set; }
        public string? FullVchNo { get; set; }
        public int Id { get; set; }
        public string Note { get; set; }
        public int PaidFromAccId { get; set; }
        public decimal RefundAmount { get; set; }
        public CustomerCreditRefundStatus Status { get; set; }
        public int UserIdAdd { get; set; }
        public DateTime VchDateTime { get; set; }
        public int VchNo { get; set; }
        public int VchTypeId { get; set; }
    }
}
