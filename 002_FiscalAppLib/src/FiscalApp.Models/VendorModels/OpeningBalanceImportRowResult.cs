/*
 * Reports the outcome of importing one opening-balance row: its row number, success flag and
 * message, the action taken, the client it matched and what it matched by, the voucher number, and
 * the amounts before and after.
 */
using FiscalApp.Models;

namespace FiscalApp.Models.VendorModels
{
    public class OpeningBalanceImportRowResult
    {
        public OpeningBalanceImportAction? Action { get; set; }
        public string? ClientCode { get; set; }
        public string? ClientName { get; set; }
        public string FullVchNo { get; set; }
        public string MatchedBy { get; set; }
        public string Message { get; set; }
        public decimal NewAmount { get; set; }
        public decimal PreviousAmount { get; set; }
        public int RowNumber { get; set; }
        public bool Success { get; set; }
    }
}
