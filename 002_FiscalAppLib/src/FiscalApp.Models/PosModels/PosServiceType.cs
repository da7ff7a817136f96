namespace FiscalApp.Models.PosModels
{
    public enum PosServiceType
    {
        DineIn = 1,
        TakeAway,
    }
}
