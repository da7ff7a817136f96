using FiscalApp.Models.MasterModels;

namespace FiscalApp.Lib.Repositories.TransactionRep
{
    /// <summary>
    /// A document line naming an item, its unit and its tax, as the shared line validation resolves them.
    /// </summary>
    public interface IItemDetailLine : IItemLine
    {
        int ItemId { get; set; }
        string ItemName { get; set; }
        int UnitId { get; set; }
        int TaxId { get; set; }
        /// <summary>
        /// When an invoice is read, these hold each line's joined item row and item-unit row.
        /// </summary>
        Item SelectedItem { get; set; }
        ItemUnit SelectedUnit { get; set; }
    }
}
