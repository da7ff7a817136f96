/*
 * Criteria for listing dispatch documents: an optional date range, reference type, status and
 * warehouse, plus an OpenOnly flag that defaults to false.
 */
using FiscalApp.Models;

namespace FiscalApp.Models.NonDBModels
{
    public class DispatchListFilter
    {
        public DateTime? FromDate { get; set; }
        public bool OpenOnly { get; set; }
        public string? RefType { get; set; }
        public DispatchStatus? Status { get; set; }
        public DateTime? ToDate { get; set; }
        public int? WarehouseId { get; set; }
    }
}
