namespace FiscalApp.Models.TransModels.PurchaseModels
{
    public class VendorOpenCreditDto
    {

    }
}
