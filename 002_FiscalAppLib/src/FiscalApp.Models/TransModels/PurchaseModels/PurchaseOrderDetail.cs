/*
 * Holds one purchase-order line: item, unit and tax choices, quantity and rate, the line amounts
 * before and after discount and tax, and lists of goods-receipt and bill lines. It implements
 * IItemLine and IItemDetailLine, so shared item-line code can work on it through those interfaces.
 * None of the list properties has an initializer, so each is null until set.
 */
using FiscalApp.Models.MasterModels;
using FiscalApp.Lib.Repositories.TransactionRep;

namespace FiscalApp.Models.TransModels.PurchaseModels
{
    public class PurchaseOrderDetail : IItemLine, IItemDetailLine
    {
        public decimal AmountAfterDiscount { get; set; }
        public List<ItemUnit> AvailableUnits { get; set; }
        public List<BillDetail> Billed { get; set; }
        public decimal ConvertedQtyToDirectBill { get; set; }
        public decimal ConvertedQtyToGR { get; set; }
        public string Description { get; set; }
        public decimal DiscRate { get; set; }
        public decimal DocumentDiscountAllocated { get; set; }
        public int Id { get; set; }
        public string ItemCode { get; set; }
        public int ItemId { get; set; }
        public string ItemName { get; set; }
        public string ItemRegionalName { get; set; }
        public decimal LineAmount { get; set; }
        public decimal LineAmountAfterDiscount { get; set; }
        public decimal LineAmountWithTax { get; set; }
        public decimal LineDiscount { get; set; }
        public int LineNo { get; set; }
        public decimal LineTaxableAmount { get; set; }
        public decimal LineTaxAmount { get; set; }
        /// <summary>
        /// PurchaseOrderId is a long while the master's Id is an int, so the int widens implicitly
        /// when it is copied here.
        /// </summary>
        public long PurchaseOrderId { get; set; }
        public decimal Qty { get; set; }
        public decimal Rate { get; set; }
        public List<GoodsReceiptDetail> Received { get; set; }
        public Item SelectedItem { get; set; }
        public TaxTemplate SelectedTax { get; set; }
        public ItemUnit SelectedUnit { get; set; }
        public int TaxId { get; set; }
        public string TaxName { get; set; }
        public decimal TotalDiscount { get; set; }
        public string UnitCode { get; set; }
        public int UnitId { get; set; }
    }
}
