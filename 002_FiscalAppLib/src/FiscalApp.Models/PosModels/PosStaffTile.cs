/*
 * A user's id and name for a login tile, with a has-PIN flag.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosStaffTile
    {
        public int UserId { get; set; }
        public string Name { get; set; }
        public bool HasPin { get; set; }
    }
}
