/*
 * Records an opening balance for a vendor as a voucher: its type, number and full number, date,
 * branch, currency and exchange rate, amount, note, payment status, and the users who added or
 * last changed it. Status is a plain int, while PaymentStatus is typed.
 */
using FiscalApp.Models;

namespace FiscalApp.Models.VendorModels
{
    public class VendorOpeningBalanceMaster
    {
        public decimal Amount { get; set; }
        public int BranchId { get; set; }
        public int CurrencyId { get; set; }
        public decimal ExchangeRate { get; set; }
        public string FullVchNo { get; set; }
        public int Id { get; set; }
        public string? Note { get; set; }
        public PaymentStatus PaymentStatus { get; set; }
        public int Status { get; set; }
        public int UserIdAdd { get; set; }
        public int? UserIdModify { get; set; }
        public DateTime VchDateTime { get; set; }
        public int VchNo { get; set; }
        public int VchTypeId { get; set; }
        public int VendorId { get; set; }
    }
}
