/*
 * Gives the row count for one table and column in an item merge summary.
 */
namespace FiscalApp.Models.MasterModels
{
    public class ItemMergeTableCount
    {
        public string Column { get; set; }
        public int Rows { get; set; }
        public string Table { get; set; }
    }
}
