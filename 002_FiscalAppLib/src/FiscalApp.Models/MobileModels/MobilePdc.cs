/*
 * Describes one cheque entry with its document number, party, cheque number and date, and amount.
 */
namespace FiscalApp.Models.MobileModels
{
    public class MobilePdc
    {
        public int Id { get; set; }
        public string? DocumentNo { get; set; }
        public string? PartyName { get; set; }
        public string? ChequeNumber { get; set; }
        public DateTime ChequeDate { get; set; }
        public decimal Amount { get; set; }
    }
}
