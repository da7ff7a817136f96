/*
 * Holds the POS-only fields of one item: display names, an optional POS group and an image path.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosItemFields
    {
        public int ItemId { get; set; }
        public string? PosDisplayName { get; set; }
        public string? PosDisplayNameRegional { get; set; }
        public int? PosGroupId { get; set; }
        public string? PosImagePath { get; set; }
    }
}
