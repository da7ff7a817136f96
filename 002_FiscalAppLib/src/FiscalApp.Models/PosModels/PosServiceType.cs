/*
 * Dine-in is 1 and take-away is 2; zero is not a named value.
 */
namespace FiscalApp.Models.PosModels
{
    // TblPosOrder.ServiceType
    public enum PosServiceType
    {
        DineIn = 1,
        TakeAway = 2,
    }
}
