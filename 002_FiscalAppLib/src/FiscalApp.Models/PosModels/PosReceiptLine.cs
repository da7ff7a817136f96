namespace FiscalApp.Models.PosModels
{
    public class PosReceiptLine
    {
        public int Amount { get; set; }
        public bool IsChild { get; set; }
        public int Qty { get; set; }
        public string RegionalText { get; set; }
        public string Text { get; set; }
    }
}
