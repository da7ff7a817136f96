/*
 * Records one van's business day from opening to closing: who opened and closed it and where, with
 * GPS accuracy; the cash expected against the cash collected and the variance; and how many times
 * it was reopened, by whom, when and why. Status is a plain int. The closing fields, collected
 * cash and variance are nullable, unlike OpenedAt and CashExpected, which always hold a value.
 */
namespace FiscalApp.Models.VanSaleModels
{
    public class VanDaySession
    {
        public int Id { get; set; }
        public int VanId { get; set; }
        public DateTime BusinessDate { get; set; }
        public int Status { get; set; }
        public DateTime OpenedAt { get; set; }
        public int? OpenedByUserId { get; set; }
        public decimal? OpenLat { get; set; }
        public decimal? OpenLng { get; set; }
        public decimal? OpenAccuracy { get; set; }
        public DateTime? ClosedAt { get; set; }
        public int? ClosedByUserId { get; set; }
        public decimal? CloseLat { get; set; }
        public decimal? CloseLng { get; set; }
        public decimal? CloseAccuracy { get; set; }
        public decimal CashExpected { get; set; }
        public decimal? CashCollected { get; set; }
        public decimal? CashVariance { get; set; }
        public string? Note { get; set; }
        public int ReopenCount { get; set; }
        public string? LastReopenReason { get; set; }
        public int? LastReopenedByUserId { get; set; }
        public DateTime? LastReopenedAt { get; set; }
    }
}
