namespace FiscalApp.Models.NonDBModels
{
    public class PendingBillRow
    {

    }
}
