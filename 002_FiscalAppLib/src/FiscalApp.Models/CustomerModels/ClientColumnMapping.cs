/*
 * Maps a field key to a spreadsheet column name, which may be null.
 */
namespace FiscalApp.Models.CustomerModels
{
    public class ClientColumnMapping
    {
        public string? ExcelColumnName { get; set; }
        public string FieldKey { get; set; }
    }
}
