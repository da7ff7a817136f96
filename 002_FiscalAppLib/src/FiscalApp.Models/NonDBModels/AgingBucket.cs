/*
 * Splits an amount into aging columns for current, 1–30, 31–60 and 61–90 days and over 90 days.
 */
namespace FiscalApp.Models.NonDBModels
{
    public class AgingBucket
    {
        public decimal Current { get; set; }
        public decimal Days1To30 { get; set; }
        public decimal Days31To60 { get; set; }
        public decimal Days61To90 { get; set; }
        public decimal Over90 { get; set; }
    }
}
