/*
 * Asks to reverse Qty from one dispatch entry, EntryId, for a user, with an optional note.
 */
namespace FiscalApp.Models.NonDBModels
{
    public class UndoDispatchRequest
    {
        public int EntryId { get; set; }
        public string? Note { get; set; }
        public decimal Qty { get; set; }
        public int UserId { get; set; }
    }
}
