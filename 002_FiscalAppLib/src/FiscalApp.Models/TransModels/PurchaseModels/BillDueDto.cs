/*
 * Carries one open purchase bill's total, outstanding due amount and currency; DueDate is
 * nullable, so bills without a due date keep it null.
 */
namespace FiscalApp.Models.TransModels.PurchaseModels
{
    public class BillDueDto
    {
        public decimal BillAmount { get; set; }
        public int CurrencyId { get; set; }
        public decimal DueAmount { get; set; }
        public DateTime? DueDate { get; set; }
        public string FullVchNo { get; set; }
        public int Id { get; set; }
        public string SourceType { get; set; }
        public DateTime VchDateTime { get; set; }
    }
}
