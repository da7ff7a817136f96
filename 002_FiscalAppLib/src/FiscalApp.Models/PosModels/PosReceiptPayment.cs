/*
 * One tender name and amount listed under a receipt's payments.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosReceiptPayment
    {
        public decimal Amount { get; set; }
        public string TenderName { get; set; }
    }
}
