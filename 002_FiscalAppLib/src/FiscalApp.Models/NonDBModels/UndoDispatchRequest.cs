namespace FiscalApp.Models.NonDBModels
{
    public class UndoDispatchRequest
    {
        public int EntryId { get; set; }
        public string? Note { get; set; }
        public int Qty { get; set; }
        public int UserId { get; set; }
    }
}
