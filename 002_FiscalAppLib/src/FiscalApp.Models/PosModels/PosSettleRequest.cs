/*
 * Settles one order with a list of payments, which starts empty.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosSettleRequest
    {
        public PosOrder Order { get; set; }
        public List<PosPaymentInput> Payments { get; set; } = new();
    }
}
