/*
 * Holds a purchase-order header with vendor, currency, branch and project, the lines in Details,
 * the document-level discount and the totals rolled up from the lines. It implements
 * ITransactionMaster<PurchaseOrderDetail>, which ties the header to its line type for generic
 * transaction code. Codes and names such as VendorName sit beside the ids and the loaded Vendor,
 * Currency and project objects. Nothing in the class keeps them in step, so whoever sets an id
 * also sets its companions.
 */
using FiscalApp.Models.MasterModels;
using FiscalApp.Lib.Repositories.TransactionRep;

namespace FiscalApp.Models.TransModels.PurchaseModels
{
    public class PurchaseOrderMaster : ITransactionMaster<PurchaseOrderDetail>
    {
        public int BranchId { get; set; }
        public string BranchName { get; set; }
        /// <summary>
        /// CancelReason is the one string here declared nullable, so it can be null where the
        /// others are expected to hold a value.
        /// </summary>
        public string? CancelReason { get; set; }
        public DateTime CreatedAt { get; set; }
        public TenantCurrency Currency { get; set; }
        public string CurrencyCode { get; set; }
        public int CurrencyId { get; set; }
        public string CustomFieldData { get; set; }
        public List<PurchaseOrderDetail> Details { get; set; }
        public decimal DocumentDiscountAmount { get; set; }
        public DiscountType DocumentDiscountType { get; set; }
        public decimal DocumentDiscountValue { get; set; }
        public decimal ExchangeRate { get; set; }
        public DateTime? ExpectedDeliveryDate { get; set; }
        public string FullVchNo { get; set; }
        public int Id { get; set; }
        public string Note { get; set; }
        public int PayTermId { get; set; }
        public int ProjectId { get; set; }
        public string RefNumber { get; set; }
        public decimal RoundOffAmount { get; set; }
        /// <summary>
        /// StatusName is a separate string, not derived from Status in this class.
        /// </summary>
        public PurchaseOrderStatus Status { get; set; }
        public string StatusName { get; set; }
        public decimal TotalAmount { get; set; }
        public decimal TotalAmountAfterDiscount { get; set; }
        public decimal TotalAmountWithTax { get; set; }
        public decimal TotalDiscountAmount { get; set; }
        public decimal TotalLineDiscount { get; set; }
        public decimal TotalTaxAmount { get; set; }
        public decimal TotalTaxableAmount { get; set; }
        public int UserIdAdd { get; set; }
        /// <summary>
        /// UserIdModify is nullable while UserIdAdd is a plain int, so an order that has never been
        /// modified can leave it null.
        /// </summary>
        public int? UserIdModify { get; set; }
        public DateTime VchDateTime { get; set; }
        public int VchNo { get; set; }
        public int VchTypeId { get; set; }
        public Client Vendor { get; set; }
        public string VendorCode { get; set; }
        public int VendorId { get; set; }
        public string VendorName { get; set; }
        /// <summary>
        /// The lower-case project holds the loaded object and is a separate member from ProjectId.
        /// </summary>
        public Project project { get; set; }
    }
}
