/*
 * One payment against a tender id, with separate Amount, Tendered and TipAmount values and an
 * optional reference number.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosPaymentInput
    {
        public decimal Amount { get; set; }
        public string? RefNo { get; set; }
        public int TenderId { get; set; }
        public decimal Tendered { get; set; }
        public decimal TipAmount { get; set; }
    }
}
