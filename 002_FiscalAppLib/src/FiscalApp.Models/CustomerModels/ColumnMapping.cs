/*
 * Pairs a spreadsheet column name with a field key.
 */
namespace FiscalApp.Models.CustomerModels
{
    public class ColumnMapping
    {
        public string ExcelColumnName { get; set; }
        public string FieldKey { get; set; }
    }
}
