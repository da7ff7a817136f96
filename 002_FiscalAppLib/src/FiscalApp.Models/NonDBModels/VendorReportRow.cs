/*
 * Holds one vendor's aging line: outstanding amounts split into current, 1–30, 31–60, 61–90 and
 * over-90-day buckets, plus the total outstanding and available credit.
 */
namespace FiscalApp.Models.NonDBModels
{
    public class VendorReportRow
    {
        public decimal AvailableCredit { get; set; }
        public decimal Current { get; set; }
        public decimal Days1To30 { get; set; }
        public decimal Days31To60 { get; set; }
        public decimal Days61To90 { get; set; }
        public decimal Over90 { get; set; }
        public decimal TotalOutstanding { get; set; }
        public string? VendorCode { get; set; }
        public int VendorId { get; set; }
        public string VendorName { get; set; }
    }
}
