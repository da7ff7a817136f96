/*
 * Declares the settable id, voucher numbering, lines and discount, tax and round-off totals that
 * shared item-document code reads and writes through one generic master type.
 */
using FiscalApp.Models;

namespace FiscalApp.Lib.Repositories.TransactionRep
{
    /// <summary>
    /// Document master with lines, as the voucher numbering, tax log and totals calculation read it.
    /// </summary>
    public interface ITransactionMaster<TDetail> where TDetail : class
    {
        int Id { get; set; }
        int VchTypeId { get; set; }
        int VchNo { get; set; }
        string FullVchNo { get; set; }
        List<TDetail> Details { get; set; }
        decimal TotalAmount { get; set; }
        decimal TotalLineDiscount { get; set; }
        DiscountType DocumentDiscountType { get; set; }
        decimal DocumentDiscountValue { get; set; }
        decimal DocumentDiscountAmount { get; set; }
        decimal TotalDiscountAmount { get; set; }
        decimal TotalAmountAfterDiscount { get; set; }
        decimal TotalTaxableAmount { get; set; }
        decimal TotalTaxAmount { get; set; }
        /// <summary>
        /// ApplyRoundOff sets this to the rounded grand total minus the sum of TotalTaxableAmount
        /// and TotalTaxAmount; for example, 100.40 with round-off on rounds to 100, leaving -0.40.
        /// </summary>
        decimal RoundOffAmount { get; set; }
        decimal TotalAmountWithTax { get; set; }
    }
}
