/*
 * Common contract for transaction headers: id, voucher date, and tax and tax-inclusive totals.
 */
namespace FiscalApp.Models.TransModels
{
    public interface ITransactionMasterBase
    {
        int Id { get; set; }
        decimal TotalAmountWithTax { get; set; }
        decimal TotalTaxAmount { get; set; }
        DateTime VchDateTime { get; set; }
    }
}
