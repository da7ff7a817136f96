/*
 * A printed line with quantity, amount, main and optional regional text; IsChild flags a child
 * line.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosReceiptLine
    {
        public decimal Amount { get; set; }
        public bool IsChild { get; set; }
        public decimal Qty { get; set; }
        public string? RegionalText { get; set; }
        public string Text { get; set; }
    }
}
