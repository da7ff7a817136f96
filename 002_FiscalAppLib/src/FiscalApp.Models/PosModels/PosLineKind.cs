namespace FiscalApp.Models.PosModels
{
    public enum PosLineKind
    {
        Added = 1,
        BendKit,
        Combo,
        Component,
        Main,
        MenuKit,
        Modifier,
        Note,
    }
}
