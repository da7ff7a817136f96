/*
 * A year's sales target lines under one target type; Lines starts empty.
 */
using FiscalApp.Models.TransModels.SalesModels;

namespace FiscalApp.Models.ReportModels
{
    public class SalesTargetYear
    {
        public List<SalesTargetLine> Lines { get; set; } = new();
        public SalesTargetType TargetType { get; set; }
        public int Year { get; set; }
    }
}
