/*
 * Holds a branch's kitchen station: its name, active flag, optional printer and copy count.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosKitchenStation
    {
        public int BranchId { get; set; }
        public int Copies { get; set; }
        public int Id { get; set; }
        public bool IsActive { get; set; }
        public string Name { get; set; }
        public int? PrinterId { get; set; }
    }
}
