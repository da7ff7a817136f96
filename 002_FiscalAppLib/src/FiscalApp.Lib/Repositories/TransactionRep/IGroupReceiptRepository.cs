using FiscalApp.Models.NonDBModels;
using FiscalApp.Models.TransModels.SalesModels;
using FiscalApp.Models.UiModels;

namespace FiscalApp.Lib.Repositories.TransactionRep
{
    public interface IGroupReceiptRepository
    {
        /// <summary>
        /// Only the list takes accessible branches. Due items are scoped by client group instead.
        /// </summary>
        Task<IEnumerable<GroupReceiptMaster>> GetGroupReceiptsAsync(
            TransactionListFilter filter,
            List<int> accessibleBranchIds);

        Task<GroupReceiptMaster> GetGroupReceiptByIdAsync(int id);

        /// <summary>Due invoices/vouchers for every customer in the group. excludeGroupReceiptId > 0 excludes that receipt.</summary>
        Task<IEnumerable<InvoiceDueDto>> GetGroupDueItemsAsync(int clientGroupId, int excludeGroupReceiptId = 0);

        /// <summary>Returns the newly created GroupReceiptID.</summary>
        Task<int> AddGroupReceiptAsync(GroupReceiptMaster model);

        /// <summary>
        /// Update returns bool, while Add returns the new GroupReceiptID.
        /// </summary>
        Task<bool> UpdateGroupReceiptAsync(GroupReceiptMaster model);

        /// <summary>Reverses both the group_receipt_* rows and the underlying customer_payment_master_* rows.</summary>
        Task<bool> CancelGroupReceiptAsync(int id, string reason, int userId);
    }
}
