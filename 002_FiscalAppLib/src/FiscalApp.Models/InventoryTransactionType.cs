/*
 * Declares an int enum with no named members, so its default is 0.
 */
namespace FiscalApp.Models
{
    public enum InventoryTransactionType
    {

    }
}
