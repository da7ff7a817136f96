/*
 * Tax on one transaction line: master, detail and line-number keys, voucher type, master and child
 * tax ids, name, rate, taxable amount, tax amount, and optional payable and receivable account
 * ids.
 */
namespace FiscalApp.Models.CommonModels
{
    public class TransactionTaxLog
    {
        public int ChildTaxId { get; set; }
        public int LineNo { get; set; }
        public int MasterTaxId { get; set; }
        public int? PayableAccId { get; set; }
        public int? ReceivableAccId { get; set; }
        public decimal TaxAmount { get; set; }
        public string TaxName { get; set; }
        public decimal TaxRate { get; set; }
        public decimal TaxableAmount { get; set; }
        public int TransactionDetailId { get; set; }
        public int TransactionMasterId { get; set; }
        public int VchTypeId { get; set; }
    }
}
