/*
 * A generic report row: Key and optional Sub label it, Date may be null, and RefType with RefId
 * can point at a source record. Every numeric column is a decimal except Count and RefId, which
 * are ints.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosReportRow
    {
        public decimal Amount { get; set; }
        public int Count { get; set; }
        public DateTime? Date { get; set; }
        public decimal Discount { get; set; }
        public string Key { get; set; }
        public decimal N1 { get; set; }
        public decimal N2 { get; set; }
        public decimal N3 { get; set; }
        public decimal N4 { get; set; }
        public decimal Qty { get; set; }
        public int RefId { get; set; }
        public string? RefType { get; set; }
        public string? Sub { get; set; }
        public decimal Tax { get; set; }
        public string? Text3 { get; set; }
        public decimal Total { get; set; }
    }
}
