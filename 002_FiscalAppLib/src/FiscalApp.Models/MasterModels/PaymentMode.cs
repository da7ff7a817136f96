/*
 * Describes a payment mode with its default account id, an active flag and whether it is cash.
 */
namespace FiscalApp.Models.MasterModels
{
    public class PaymentMode
    {
        public bool Active { get; set; }
        public int DefAccId { get; set; }
        public int Id { get; set; }
        public string ModeName { get; set; }
        public bool IsCash { get; set; }
    }
}
