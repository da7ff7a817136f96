namespace FiscalApp.Models.NonDBModels
{
    public class VendorPaymentHistoryRow
    {

    }
}
