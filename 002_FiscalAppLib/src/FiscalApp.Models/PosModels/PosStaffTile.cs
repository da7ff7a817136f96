namespace FiscalApp.Models.PosModels
{
    public class PosStaffTile
    {

    }
}
