/*
 * Asks for one named Field of one item to be set to Value, on behalf of UserId.
 */
namespace FiscalApp.Models.MasterModels
{
    public class ItemFieldUpdateRequest
    {
        public string Field { get; set; }
        public int ItemId { get; set; }
        public int UserId { get; set; }
        public string? Value { get; set; }
    }
}
