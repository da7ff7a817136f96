/*
 * Asks for a depreciation run for a given month by a user, with an optional note.
 */
namespace FiscalApp.Models.AssetModels
{
    public class AssetDepreciationRunRequest
    {
        public string? Note { get; set; }
        public DateTime RunMonth { get; set; }
        public int UserId { get; set; }
    }
}
