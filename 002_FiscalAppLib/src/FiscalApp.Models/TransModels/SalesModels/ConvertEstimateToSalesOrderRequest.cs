/*
 * Requests converting selected lines of one estimate into a sales order; EstimateDetailIds starts
 * as an empty list.
 */
namespace FiscalApp.Models.TransModels.SalesModels
{
    public class ConvertEstimateToSalesOrderRequest
    {
        public int EstimateId { get; set; }
        public List<int> EstimateDetailIds { get; set; } = new();
        public DateTime VchDateTime { get; set; }
        public int UserId { get; set; }
    }
}
