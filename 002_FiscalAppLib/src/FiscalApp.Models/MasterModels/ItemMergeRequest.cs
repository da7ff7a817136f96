/*
 * Asks to merge a source item into a target item, optionally deleting the source afterwards.
 */
namespace FiscalApp.Models.MasterModels
{
    public class ItemMergeRequest
    {
        public bool DeleteSource { get; set; }
        public int SourceItemId { get; set; }
        public int TargetItemId { get; set; }
        public int UserId { get; set; }
    }
}
