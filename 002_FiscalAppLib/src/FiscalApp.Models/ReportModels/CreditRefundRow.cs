namespace FiscalApp.Models.ReportModels
{
    public class CreditRefundRow
    {

    }
}
