/*
 * Defines two line sources: Item as 1 and BOM as 2.
 */
namespace FiscalApp.Models.InventoryModels
{
    // TblBOMDetail.SourceType
    public enum BOMLineSourceType
    {
        Item = 1,
        BOM = 2,
    }
}
