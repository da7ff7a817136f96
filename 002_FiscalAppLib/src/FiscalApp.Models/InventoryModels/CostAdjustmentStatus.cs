/*
 * Pairs a list of queue rows, null until set, with a TriggersInstalled flag.
 */
namespace FiscalApp.Models.InventoryModels
{
    public class CostAdjustmentStatus
    {
        public List<CostAdjustmentQueueRow> Pending { get; set; }
        public bool TriggersInstalled { get; set; }
    }
}
