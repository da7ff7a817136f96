/*
 * Asks to merge a source warehouse into a target warehouse, optionally deleting the source
 * afterwards.
 */
namespace FiscalApp.Models.MasterModels
{
    public class WarehouseMergeRequest
    {
        public bool DeleteSource { get; set; }
        public int SourceWarehouseId { get; set; }
        public int TargetWarehouseId { get; set; }
        public int UserId { get; set; }
    }
}
