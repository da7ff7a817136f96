/*
 * Outcome of one imported row: success, whether it updated an existing item, and an error message.
 */
namespace FiscalApp.Models.CommonModels
{
    public class ImportResultRow
    {
        public string ErrorMessage { get; set; }
        public string ItemCode { get; set; }
        public int RowNumber { get; set; }
        public bool Success { get; set; }
        public bool WasUpdate { get; set; }
    }
}
