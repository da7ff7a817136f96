/*
 * Covers van-side sales data: saving invoices and receipts, listing a van's invoices, credit notes
 * and receipts, and reading the stock held in a warehouse.
 */
using FiscalApp.Models.NonDBModels;
using FiscalApp.Models.TransModels.SalesModels;

namespace FiscalApp.Lib.Repositories.VanRepos;

public interface IVanSaleRepository
{
    Task<int>                               SaveVanSaleAsync(InvoiceMaster model, bool isDraft, bool isCashSale, int userId);
    Task<int>                               SaveReceiptAsync(VanReceiptRequest request);
    Task<IEnumerable<InvoiceMaster>>        GetInvoicesByVanIdAsync(int vanId);
    Task<IEnumerable<CreditNoteMaster>>     GetCreditNotesByVanIdAsync(int vanId);
    Task<IEnumerable<CustomerPaymentMaster>> GetReceiptsByVanIdAsync(int vanId);
    /// <summary>
    /// Returns a total value and an invoice count for one van on the given business date as a named
    /// tuple.
    /// </summary>
    Task<(decimal TotalValue, int InvoiceCount)> GetTodaySummaryAsync(int vanId, DateTime businessDate);
    Task<List<VanStockItem>>                GetStockInHandAsync(int warehouseId);
}
