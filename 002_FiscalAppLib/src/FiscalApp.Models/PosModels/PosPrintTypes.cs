namespace FiscalApp.Models.PosModels
{
    public class PosPrintTypes
    {
        // The print types a terminal prints itself (kitchen and void tickets print at their station)
        public static readonly PosPrintType[] PerTerminal =
            { PosPrintType.Receipt, PosPrintType.Bill, PosPrintType.DeliverySlip, PosPrintType.ShiftReport };
    }
}
