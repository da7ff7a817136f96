using FiscalApp.Models.ReportModels;

namespace FiscalApp.Lib.Repositories.ReportRepo.GroupReportRepo
{
    /// <summary>
    /// Group-level reports. Each method takes the same GroupReportFilter plus the branch ids to
    /// cover, but the filter fields used differ per report; for example, the statement reads
    /// FromDate and ToDate. Sales and purchases by group share SalesByGroupRow. The outstanding
    /// statement uses the same OutstandingStatementRow as the party reports.
    /// </summary>
    public interface IGroupReportRepository
    {
        /// <summary>Outstanding per member of one group. Customer/supplier members share one
        /// result (Type column per row).</summary>
        Task<List<GroupBalanceRow>> GetGroupBalancesAsync(GroupReportFilter filter, List<int> branchIds);

        /// <summary>Members of the passed groups with their opening balance.</summary>
        Task<List<GroupMemberBalanceRow>> GetMemberBalancesAsync(GroupReportFilter filter, List<int> branchIds);

        /// <summary>Aging per child group in the filter's group subtree.</summary>
        Task<List<GroupAgingRow>> GetAgingSummaryAsync(GroupReportFilter filter, List<int> branchIds);

        /// <summary>Signed balance per group for children of the passed groups.</summary>
        Task<List<GroupTrialBalanceRow>> GetTrialBalanceAsync(GroupReportFilter filter, List<int> branchIds);

        /// <summary>Opening plus period transactions per group level.</summary>
        Task<List<GroupBalanceSummaryRow>> GetBalanceSummaryAsync(GroupReportFilter filter, List<int> branchIds);

        /// <summary>Opening balance per party of the passed groups.</summary>
        Task<List<GroupOpeningBalanceRow>> GetOpeningBalancesAsync(GroupReportFilter filter, List<int> branchIds);

        /// <summary>Net sales per group.</summary>
        Task<List<SalesByGroupRow>> GetSalesByGroupAsync(GroupReportFilter filter, List<int> branchIds);

        /// <summary>Net purchases per group.</summary>
        Task<List<SalesByGroupRow>> GetPurchasesByGroupAsync(GroupReportFilter filter, List<int> branchIds);

        /// <summary>Statement: running balance from opening plus transaction rows in
        /// [FromDate, ToDate].</summary>
        Task<List<GroupLedgerRow>> GetStatementAsync(GroupReportFilter filter, List<int> branchIds);

        /// <summary>Per-member outstanding statement.</summary>
        Task<List<OutstandingStatementRow>> GetOutstandingStatementAsync(GroupReportFilter filter, List<int> branchIds);
    }
}
