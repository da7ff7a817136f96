namespace FiscalApp.Models.PosModels
{
    // TblPosReason.ReasonType, as the default reasons are seeded
    public enum PosReasonType
    {
        Void = 1,
        CashIn = 2,
        CashOut = 3,
        NoSale = 4,
        Refund = 5,
    }
}
