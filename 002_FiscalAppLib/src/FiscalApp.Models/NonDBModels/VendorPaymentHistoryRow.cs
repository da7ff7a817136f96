/*
 * Holds one vendor payment: voucher number and date, vendor id and name, amount paid, credit
 * applied, and the name of the paid-from account when known.
 */
namespace FiscalApp.Models.NonDBModels
{
    public class VendorPaymentHistoryRow
    {
        public decimal AmountPaid { get; set; }
        public decimal CreditApplied { get; set; }
        public string FullVchNo { get; set; }
        public string? PaidFromAccName { get; set; }
        public DateTime VchDateTime { get; set; }
        public int VendorId { get; set; }
        public string VendorName { get; set; }
    }
}
