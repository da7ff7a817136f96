/*
 * One line of a purchase bill, implementing the item-line, item-detail and stock-posting contracts
 * so shared line and stock code can work with it. It carries quantity, rate, unit, discounts, tax
 * and the resulting line amounts, plus price-variance splits, batch allocations, returned credit
 * lines, and links to the goods receipt or purchase order line it came from.
 */
using FiscalApp.Models.NonDBModels;
using FiscalApp.Models.MasterModels;
using FiscalApp.Lib.Repositories.TransactionRep;

namespace FiscalApp.Models.TransModels.PurchaseModels
{
    public class BillDetail : IItemLine, IItemDetailLine, IStockPostingLine
    {
        public decimal AmountAfterDiscount { get; set; }
        public List<ItemUnit> AvailableUnits { get; set; }
        public List<BatchAllocation> BatchAllocations { get; set; }
        public long? BillId { get; set; }
        public string Description { get; set; }
        public decimal DiscRate { get; set; }
        /// <summary>
        /// Stored beside the line's own LineDiscount and TotalDiscount; this class does not split
        /// the document discount.
        /// </summary>
        public decimal DocumentDiscountAllocated { get; set; }
        public int Id { get; set; }
        public int ItemId { get; set; }
        public string ItemName { get; set; }
        public decimal LineAmount { get; set; }
        public decimal LineAmountAfterDiscount { get; set; }
        public decimal LineAmountWithTax { get; set; }
        public decimal LineDiscount { get; set; }
        public int LineNo { get; set; }
        public decimal LineTaxableAmount { get; set; }
        public decimal LineTaxAmount { get; set; }
        /// <summary>
        /// Stored with PriceVarianceToCogs as two separate portions; this class does not compute
        /// them.
        /// </summary>
        public decimal PriceVarianceToAsset { get; set; }
        public decimal PriceVarianceToCogs { get; set; }
        public decimal Qty { get; set; }
        public decimal Rate { get; set; }
        public List<VendorCreditDetail> ReturnedDetails { get; set; }
        public Item SelectedItem { get; set; }
        public TaxTemplate SelectedTax { get; set; }
        public ItemUnit SelectedUnit { get; set; }
        /// <summary>
        /// Nullable like SourcePurchaseOrderDetailId, so a bill line need not come from a goods
        /// receipt or purchase order.
        /// </summary>
        public int? SourceGoodsReceiptDetailId { get; set; }
        public int? SourcePurchaseOrderDetailId { get; set; }
        public int TaxId { get; set; }
        public decimal TotalDiscount { get; set; }
        public int UnitId { get; set; }
    }
}
