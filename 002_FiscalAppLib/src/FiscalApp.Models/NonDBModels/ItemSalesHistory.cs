/*
 * Splits an item's sales history rows into those for the same customer and those for other
 * customers.
 */
using FiscalApp.Models.MasterModels;

namespace FiscalApp.Models.NonDBModels
{
    public class ItemSalesHistory
    {
        public List<ItemSalesHistoryRow> OtherCustomers { get; set; }
        public List<ItemSalesHistoryRow> SameCustomer { get; set; }
    }
}
