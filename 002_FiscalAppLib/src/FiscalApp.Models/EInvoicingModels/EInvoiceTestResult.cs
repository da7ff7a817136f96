/*
 * Outcome of an e-invoice test: a message plus an optional warning and environment note.
 */
namespace FiscalApp.Models.EInvoicingModels
{
    public class EInvoiceTestResult
    {
        public string? EnvironmentNote { get; set; }
        public string Message { get; set; }
        public string? Warning { get; set; }
    }
}
