/*
 * Links a starting data field key to an optional spreadsheet column.
 */
namespace FiscalApp.Models.CustomerModels
{
    public class StartingDataColumn
    {
        public string? ExcelColumn { get; set; }
        public string FieldKey { get; set; }
    }
}
