namespace FiscalApp.Models.PosModels
{
    public enum PosOrderType
    {
        Delivery = 1,
        QuickService,
    }
}
