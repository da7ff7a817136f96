namespace FiscalApp.Models.ReportModels
{
    public class PaymentReceivedRow
    {

    }
}
