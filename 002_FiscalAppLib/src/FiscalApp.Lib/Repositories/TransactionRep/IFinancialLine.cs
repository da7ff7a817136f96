/*
 * A line of a financial document, with its amounts running from the gross line value, through its
 * line discount and share of the document discount, to the taxable amount, tax and amount with
 * tax.
 */
using FiscalApp.Models.MasterModels;

namespace FiscalApp.Lib.Repositories.TransactionRep
{
    /// <summary>
    /// A document line carrying amount, discount and tax.
    /// </summary>
    public interface IFinancialLine
    {
        int LineNo { get; set; }
        int TaxId { get; set; }
        decimal LineAmount { get; set; }
        decimal LineDiscount { get; set; }
        decimal LineAmountAfterDiscount { get; set; }
        decimal DocumentDiscountAllocated { get; set; }
        decimal TotalDiscount { get; set; }
        decimal AmountAfterDiscount { get; set; }
        TaxTemplate? SelectedTax { get; set; }
        decimal LineTaxableAmount { get; set; }
        decimal LineTaxAmount { get; set; }
        decimal LineAmountWithTax { get; set; }
    }
}
