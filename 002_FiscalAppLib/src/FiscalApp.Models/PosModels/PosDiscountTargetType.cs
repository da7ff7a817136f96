namespace FiscalApp.Models.PosModels
{
    public enum PosDiscountTargetType
    {
        Item = 1,
        PosGroup,
        PosTerminal,
    }
}
