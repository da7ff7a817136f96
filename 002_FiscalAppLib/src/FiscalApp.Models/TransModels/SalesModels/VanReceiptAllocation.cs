/*
 * One payment share against a document identified by Id and a SourceType string.
 */
namespace FiscalApp.Models.TransModels.SalesModels
{
    public class VanReceiptAllocation
    {
        public int Id { get; set; }
        public string SourceType { get; set; }
        public decimal PayAmount { get; set; }
    }
}
