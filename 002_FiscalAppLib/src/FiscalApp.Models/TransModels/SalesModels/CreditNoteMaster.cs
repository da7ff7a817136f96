/*
 * Holds a sales credit-note header: customer fields such as name, tax number and address parts,
 * the source invoice it refers to, document discount, totals, remaining amount, an optional
 * e-invoice record and the lines in Details. It implements both
 * ITransactionMaster<CreditNoteDetail> and ITransactionMasterBase, so code written against either
 * interface can handle it. Details starts as an empty list, so callers can add lines without a
 * null check. ProjectId, SalesManId and WarehouseId are nullable, while PosShiftId and
 * PosTerminalId are plain ints that default to zero.
 */
using FiscalApp.Models;
using FiscalApp.Models.EInvoicingModels;
using FiscalApp.Models.MasterModels;
using FiscalApp.Lib.Repositories.TransactionRep;

namespace FiscalApp.Models.TransModels.SalesModels
{
    public class CreditNoteMaster : ITransactionMaster<CreditNoteDetail>, ITransactionMasterBase
    {
        public int BranchId { get; set; }
        public string? CancelReason { get; set; }
        public Client Client { get; set; }
        public DateTime CreatedAt { get; set; }
        public TenantCurrency Currency { get; set; }
        public string CurrencyCode { get; set; }
        public int CurrencyId { get; set; }
        public string CustomFieldData { get; set; }
        /// <summary>
        /// These customer fields are stored on the note as separate strings, so they are not read
        /// from the Client object.
        /// </summary>
        public string CustomerAdditionalNo { get; set; }
        public string CustomerBuildingNo { get; set; }
        public string CustomerCity { get; set; }
        public string CustomerCountry { get; set; }
        public string CustomerCrNumber { get; set; }
        public string CustomerDistrict { get; set; }
        public int CustomerId { get; set; }
        public string CustomerName { get; set; }
        public string CustomerPostalCode { get; set; }
        public string CustomerRegionalName { get; set; }
        public string CustomerStreetName { get; set; }
        public string CustomerTaxNumber { get; set; }
        public List<CreditNoteDetail> Details { get; set; } = new();
        public decimal DocumentDiscountAmount { get; set; }
        public DiscountType DocumentDiscountType { get; set; }
        public decimal DocumentDiscountValue { get; set; }
        /// <summary>
        /// EInvoice is nullable; a note without an e-invoice record keeps it null.
        /// </summary>
        public EInvoiceRecord? EInvoice { get; set; }
        public decimal ExchangeRate { get; set; }
        public string FullVchNo { get; set; }
        public int Id { get; set; }
        public string Note { get; set; }
        public int PosShiftId { get; set; }
        public int PosTerminalId { get; set; }
        public int? ProjectId { get; set; }
        public string? Reason { get; set; }
        public string RefNumber { get; set; }
        public decimal RemainingAmount { get; set; }
        public decimal RoundOffAmount { get; set; }
        public int? SalesManId { get; set; }
        /// <summary>
        /// SourceInvoiceId is not nullable, so a note without a source invoice still carries an id
        /// of zero by default, while SourceInvoiceDate can be null.
        /// </summary>
        public DateTime? SourceInvoiceDate { get; set; }
        public string SourceInvoiceFullVchNo { get; set; }
        public int SourceInvoiceId { get; set; }
        public CreditNoteStatus Status { get; set; }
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
        public int? WarehouseId { get; set; }
        /// <summary>
        /// The lower-case project holds the loaded object, separate from the nullable ProjectId.
        /// </summary>
        public Project project { get; set; }
    }
}
