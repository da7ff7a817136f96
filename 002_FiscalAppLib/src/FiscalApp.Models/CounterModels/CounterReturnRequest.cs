/*
 * Requests a counter return of picked lines from one invoice at a branch, with a time, an optional
 * reason and an optional warehouse.
 */
namespace FiscalApp.Models.CounterModels
{
    public class CounterReturnRequest
    {
        public int BranchId { get; set; }
        public int InvoiceId { get; set; }
        public List<CounterReturnPick> Lines { get; set; }
        public string? Reason { get; set; }
        public DateTime VchDateTime { get; set; }
        public int? WarehouseId { get; set; }
    }
}
