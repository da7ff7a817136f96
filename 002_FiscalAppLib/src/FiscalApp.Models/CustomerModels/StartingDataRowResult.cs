/*
 * Outcome of one starting data row: row number, key, success flag and message.
 */
namespace FiscalApp.Models.CustomerModels
{
    public class StartingDataRowResult
    {
        public string Key { get; set; }
        public string Message { get; set; }
        public int RowNumber { get; set; }
        public bool Success { get; set; }
    }
}
