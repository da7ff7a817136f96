/*
 * Grouping keys; Branch is 1 and the rest follow as 2 to 6.
 */
namespace FiscalApp.Models.TransModels.SalesModels
{
    public enum SalesTrendGroupBy
    {
        Branch = 1,
        Category,
        Customer,
        Item,
        Salesperson,
        SubCategory,
    }
}
