namespace FiscalApp.Models.PosModels
{
    public enum PosOrderMode
    {
        Delivery = 1,
        DineIn,
        QuickService,
        Table,
        TableService,
    }
}
