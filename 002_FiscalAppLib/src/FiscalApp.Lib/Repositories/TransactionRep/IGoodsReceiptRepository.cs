using System.Data;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Models;
using FiscalApp.Models.TransModels.PurchaseModels;

namespace FiscalApp.Lib.Repositories.TransactionRep
{
    /// <summary>
    /// Posting the receipt journal uses the caller's connection and transaction rather than opening
    /// its own.
    /// </summary>
    public interface IGoodsReceiptRepository : ITransactionRepository<GoodsReceiptMaster>
    {
        /// <summary>Sets cancel flags + reason; idempotent.</summary>
        Task<bool> CancelAsync(int id, string reason, int userId);

        /// <summary>Receipt voucher journal (radv); throws when there is nothing to post.</summary>
        Task PostReceiptJournalAsync(IDbConnection cn, IDbTransaction transaction, int goodsReceiptId);
    }
}
