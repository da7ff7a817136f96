/*
 * Lists what a discount target row names: an item, a POS group or a terminal.
 */
namespace FiscalApp.Models.PosModels
{
    // TblPosDiscountTarget.TargetType
    public enum PosDiscountTargetType
    {
        Item = 1,
        PosGroup = 2,
        PosTerminal = 3,
    }
}
