namespace FiscalApp.Models.PosModels
{
    public class PosDeliveryCard
    {

    }
}
