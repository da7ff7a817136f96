/*
 * Gives the row count for one table and column in a warehouse move summary.
 */
namespace FiscalApp.Models.MasterModels
{
    public class WarehouseBranchMoveTableCount
    {
        public string Column { get; set; }
        public int Rows { get; set; }
        public string Table { get; set; }
    }
}
