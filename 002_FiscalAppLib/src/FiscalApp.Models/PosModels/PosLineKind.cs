/*
 * Added is an alias of Modifier, value 2; Combo and BendKit are aliases of Component, value 3.
 */
namespace FiscalApp.Models.PosModels
{
    public enum PosLineKind
    {
        Main = 1,
        Modifier = 2,
        Added = Modifier,
        Component = 3,
        Combo = Component,
        BendKit = Component,
        Note = 4,
    }
}
