/*
 * Defines two BOM kinds: Production as 1 and Packing as 2.
 */
namespace FiscalApp.Models.InventoryModels
{
    // TblBOMMaster.BOMType
    public enum BOMType
    {
        Production = 1,
        Packing = 2,
    }
}
