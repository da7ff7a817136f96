/*
 * Asks to dispatch lines of one source document, RefType and RefTrId, from a warehouse for a user;
 * Lines starts empty rather than null.
 */
namespace FiscalApp.Models.NonDBModels
{
    public class DispatchRequest
    {
        public List<DispatchLineRequest> Lines { get; set; } = new();
        public string? Note { get; set; }
        public int RefTrId { get; set; }
        public string RefType { get; set; }
        public int UserId { get; set; }
        public int WarehouseId { get; set; }
    }
}
