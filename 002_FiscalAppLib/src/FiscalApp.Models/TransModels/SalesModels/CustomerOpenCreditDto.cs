/*
 * Lists one open customer credit with its original and remaining amounts and its source
 * transaction; SourceDate and SourceFullVchNo may be null.
 */
namespace FiscalApp.Models.TransModels.SalesModels
{
    public class CustomerOpenCreditDto
    {
        public decimal Amount { get; set; }
        public DateTime CreatedAt { get; set; }
        public int Id { get; set; }
        public decimal RemainingAmount { get; set; }
        public DateTime? SourceDate { get; set; }
        public string? SourceFullVchNo { get; set; }
        public int SourceTrId { get; set; }
        public CreditSourceType SourceType { get; set; }
    }
}
