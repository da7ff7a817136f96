/*
 * Defines packing states: Finalized as 1 and Cancelled as 2.
 */
namespace FiscalApp.Models.InventoryModels
{
    // TblPackingRecord.Status
    public enum PackingRecordStatus
    {
        Finalized = 1,
        Cancelled = 2,
    }
}
