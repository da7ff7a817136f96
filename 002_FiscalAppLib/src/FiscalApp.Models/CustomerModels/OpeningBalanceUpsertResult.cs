/*
 * Result of writing one opening balance: the action taken, voucher number, optional id and the
 * previous amount.
 */
using FiscalApp.Models;

namespace FiscalApp.Models.CustomerModels
{
    public class OpeningBalanceUpsertResult
    {
        public OpeningBalanceImportAction Action { get; set; }
        public string FullVchNo { get; set; }
        public long? Id { get; set; }
        public decimal PreviousAmount { get; set; }
    }
}
