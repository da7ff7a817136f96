using FiscalApp.Models;

namespace FiscalApp.Models.ReportModels
{
    public class SalesReturnRow
    {
        public CreditNoteStatus Status { get; set; }
        public string StatusText { get; set; }
    }
}
