/*
 * PayIn is an alias of In, both with value 1; Out is 2.
 */
namespace FiscalApp.Models.PosModels
{
    public enum PosCashMovementType
    {
        In = 1,
        PayIn = In,
        Out = 2,
    }
}
