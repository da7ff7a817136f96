/*
 * Holds a delivery-note header: customer, salesman, warehouse, currency, document discount and
 * totals, the lines in Details, and the ids of the estimate, sales order or invoice it came from.
 * It implements ITransactionMaster<DeliveryNoteDetail>. SourceEstimateId and SourceSalesOrderId
 * are plain ints that default to zero, while SourceInvoiceId is nullable. So an absent estimate or
 * order shows as zero, but an absent invoice shows as null. Details has no initializer.
 */
using FiscalApp.Models.MasterModels;
using FiscalApp.Lib.Repositories.TransactionRep;

namespace FiscalApp.Models.TransModels.SalesModels
{
    public class DeliveryNoteMaster : ITransactionMaster<DeliveryNoteDetail>
    {
        public int BranchId { get; set; }
        public Client Client { get; set; }
        public DateTime CreatedAt { get; set; }
        public TenantCurrency Currency { get; set; }
        public int CurrencyId { get; set; }
        public string CustomFieldData { get; set; }
        public string CustomerCode { get; set; }
        public int CustomerId { get; set; }
        public string CustomerName { get; set; }
        public List<DeliveryNoteDetail> Details { get; set; }
        public decimal DocumentDiscountAmount { get; set; }
        public DiscountType DocumentDiscountType { get; set; }
        public decimal DocumentDiscountValue { get; set; }
        public decimal ExchangeRate { get; set; }
        public string FullVchNo { get; set; }
        public int Id { get; set; }
        public string Note { get; set; }
        public int? ProjectId { get; set; }
        public string RefNumber { get; set; }
        public decimal RoundOffAmount { get; set; }
        /// <summary>
        /// SalesManId is a plain int here, stored beside the loaded Salesman object and the
        /// SalesmanName string.
        /// </summary>
        public int SalesManId { get; set; }
        public Employee Salesman { get; set; }
        public string SalesmanName { get; set; }
        public int SourceEstimateId { get; set; }
        public int? SourceInvoiceId { get; set; }
        public int SourceSalesOrderId { get; set; }
        public DeliveryNoteStatus Status { get; set; }
        public string StatusName { get; set; }
        public decimal TotalAmount { get; set; }
        public decimal TotalAmountAfterDiscount { get; set; }
        public decimal TotalAmountWithTax { get; set; }
        public decimal TotalDiscountAmount { get; set; }
        public decimal TotalLineDiscount { get; set; }
        public decimal TotalTaxAmount { get; set; }
        public decimal TotalTaxableAmount { get; set; }
        public int UserIdAdd { get; set; }
        public int? UserIdModify { get; set; }
        public DateTime VchDateTime { get; set; }
        public int VchNo { get; set; }
        public int VchTypeId { get; set; }
        /// <summary>
        /// WarehouseId is not nullable, so an unset warehouse reads as zero.
        /// </summary>
        public int WarehouseId { get; set; }
        public string WarehouseName { get; set; }
        public Project project { get; set; }
    }
}
