namespace FiscalApp.Models.ReportModels
{
    public class StockLedgerReportRow
    {

    }
}
