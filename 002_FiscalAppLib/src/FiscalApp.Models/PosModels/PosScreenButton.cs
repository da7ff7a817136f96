/*
 * One item button on the till screen, with codes, texts in two languages, image, tax id and
 * barcode. Its portion and unit choices sit in Variants, each with its own price, and ComboGroups
 * lists combo groups; both lists start empty.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosScreenButton
    {
        public int ItemId { get; set; }
        public int TypeId { get; set; }
        public string ItemCode { get; set; }
        public string ItemName { get; set; }
        public string RegionalName { get; set; }
        public string Text { get; set; }
        public string RegionalText { get; set; }
        public int? ImageId { get; set; }
        public string? ImagePath { get; set; }
        public bool IsFavourite { get; set; }
        public int TaxId { get; set; }
        public string? BarCode { get; set; }
        public List<PosScreenVariant> Variants { get; set; } = new();
        public List<ComboGroup> ComboGroups { get; set; } = new();
    }
}
