using System.Data;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Models;
using FiscalApp.Models.NonDBModels;
using FiscalApp.Models.TransModels.PurchaseModels;

namespace FiscalApp.Lib.Repositories.TransactionRep;

/// <summary>
/// Repository contract for bill (purchase invoice) header CRUD.
/// Adds bill-specific operations (cancel, repost) and
/// bill-specific reads (last purchase price, purchase history) on top
/// of the generic <see cref="ITransactionRepository{T}"/> contract.
/// </summary>
public interface IBillRepository : ITransactionRepository<BillMaster>
{
    /// <summary>Sets cancel flags + reason; idempotent.</summary>
    Task<bool> CancelAsync(int id, string reason, int userId);

    /// <summary>Unposts + reposts the bill's accounting entries inside one transaction.</summary>
    Task RepostAccountingAsync(IDbConnection cn, IDbTransaction transaction, int billId);

    /// <summary>
    /// Returns purchase rate history for an item — matching the reference window layout:
    /// ItemCode (header), LastPurchase + LastCost (summary footer), and up to <paramref name="limit"/>
    /// rows ordered with the selected vendor first and most-recent next.
    /// Columns: BillNo, BillDate, VendorName, BatchExpiry, BatchNo, MfgDate, FcQty,
    /// Rate, Disc, NetRate, NetRateLC.
    /// </summary>
    Task<ItemSalesHistory> GetItemPurchaseHistoryAsync(
        int itemId,
        int vendorId,
        List<int> accessibleBranchIds,
        int limit);
}
