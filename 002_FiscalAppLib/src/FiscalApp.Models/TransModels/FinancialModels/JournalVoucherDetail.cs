/*
 * One journal voucher line: an account with debit and credit amounts, optional client and
 * narration, ordered by LineNo.
 */
using FiscalApp.Models.MasterModels;

namespace FiscalApp.Models.TransModels.FinancialModels
{
    public class JournalVoucherDetail
    {
        public int AccId { get; set; }
        public int? ClientId { get; set; }
        public decimal CrAmount { get; set; }
        public decimal DrAmount { get; set; }
        public int Id { get; set; }
        /// <summary>
        /// A nullable long, while JournalVoucherMaster.Id is an int.
        /// </summary>
        public long? JournalVoucherId { get; set; }
        public int LineNo { get; set; }
        public string Narration { get; set; }
        public Account SelectedAccount { get; set; }
    }
}
