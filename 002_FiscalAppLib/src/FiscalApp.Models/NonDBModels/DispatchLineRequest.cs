namespace FiscalApp.Models.NonDBModels
{
    /// <summary>
    /// Asks to dispatch Qty of one document line, RefDtlId, optionally from a named batch.
    /// </summary>
    public class DispatchLineRequest
    {
        public int RefDtlId { get; set; }
        public string? BatchNumber { get; set; }
        public decimal Qty { get; set; }
    }
}
