/*
 * Lists line ids to move from one order to a target order, optionally naming a target table.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosMoveLinesRequest
    {
        public List<int> LineIds { get; set; } = new();
        public int OrderId { get; set; }
        public int TargetOrderId { get; set; }
        public int? TargetTableId { get; set; }
    }
}
