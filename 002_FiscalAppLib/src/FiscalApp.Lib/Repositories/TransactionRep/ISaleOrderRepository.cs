using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Models.NonDBModels;
using FiscalApp.Models.TransModels.SalesModels;

namespace FiscalApp.Lib.Repositories.TransactionRep;

/// <summary>
/// Repository contract for sales order CRUD. Same shape as
/// IInvoiceRepository but without ledger/stock posting (orders are
/// customer commitments, not yet deliveries or invoices).
/// </summary>
public interface ISaleOrderRepository : ITransactionRepository<SalesOrderMaster>
{
    /// <summary>
    /// ESTIMATE → SALES ORDER CONVERSION: returns the newly created
    /// SalesOrderID. Uses dup_estimate_id_fk as the implicit linkage —
    /// no schema-level link table involved. Returns 0 when no
    /// EstimateDetailIDs were selected; the caller should treat that
    /// as "no lines to convert" and skip the conversion entirely.
    /// </summary>
    Task<int> ConvertFromEstimateAsync(ConvertEstimateToSalesOrderRequest request);
}
