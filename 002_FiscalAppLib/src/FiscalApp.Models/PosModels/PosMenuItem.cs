/*
 * Places one item in a menu category, by CategoryId and ItemId, with its sort order and its
 * favourite and active flags. The nullable fields hold optional codes, names, images and a group
 * id. BaseSellPrice is a non-nullable decimal, so an unset price reads as zero.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosMenuItem
    {
        public int Id { get; set; }
        public int CategoryId { get; set; }
        public int ItemId { get; set; }
        public int SortOrder { get; set; }
        public bool IsFavourite { get; set; }
        public bool IsActive { get; set; }
        public int? ImageId { get; set; }
        public string? ItemCode { get; set; }
        public string? ItemName { get; set; }
        public int ItemTypeId { get; set; }
        public string? PosDisplayName { get; set; }
        public string? PosDisplayNameRegional { get; set; }
        public string? PosImagePath { get; set; }
        public int? PosGroupId { get; set; }
        public decimal BaseSellPrice { get; set; }
    }
}
