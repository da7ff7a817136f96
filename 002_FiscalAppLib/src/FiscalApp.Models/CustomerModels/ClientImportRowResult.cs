/*
 * Outcome of one imported client row: success flag or error message, an optional warning, whether
 * an existing client was updated, and the opening balance action taken with a note.
 */
using FiscalApp.Models;

namespace FiscalApp.Models.CustomerModels
{
    public class ClientImportRowResult
    {
        public string ClientCode { get; set; }
        public string? ClientName { get; set; }
        public string ErrorMessage { get; set; }
        public OpeningBalanceImportAction OpeningBalanceAction { get; set; }
        public string OpeningBalanceNote { get; set; }
        public int RowNumber { get; set; }
        public bool Success { get; set; }
        public string Warning { get; set; }
        public bool WasUpdate { get; set; }
    }
}
