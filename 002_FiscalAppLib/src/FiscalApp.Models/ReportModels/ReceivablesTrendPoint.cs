/*
 * One labelled trend point of invoiced, settled and outstanding amounts.
 */
namespace FiscalApp.Models.ReportModels
{
    public class ReceivablesTrendPoint
    {
        public decimal Invoiced { get; set; }
        public string Label { get; set; }
        public decimal Outstanding { get; set; }
        public decimal Settled { get; set; }
    }
}
