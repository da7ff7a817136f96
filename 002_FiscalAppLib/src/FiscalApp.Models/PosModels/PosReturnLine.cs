/*
 * One invoice detail offered for return: original quantity, quantity already returned, amount with
 * tax and a restock flag; ParentDetailId can point to a parent detail.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosReturnLine
    {
        public decimal AmountWithTax { get; set; }
        public int DetailId { get; set; }
        public int? ParentDetailId { get; set; }
        public decimal Qty { get; set; }
        public bool Restocks { get; set; }
        public decimal ReturnedQty { get; set; }
        public string Text { get; set; }
    }
}
