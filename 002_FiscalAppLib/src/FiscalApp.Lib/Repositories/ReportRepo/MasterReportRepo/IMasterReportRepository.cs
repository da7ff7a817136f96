using FiscalApp.Models.ReportModels;

namespace FiscalApp.Lib.Repositories.ReportRepo.MasterReportRepo
{
    /// <summary>
    /// Report-side reads over the master menus — listing/export queries that don't
    /// fit the one-verb-per-entity repository pattern.
    /// </summary>
    public interface IMasterReportRepository
    {
        /// <summary>The full item list.</summary>
        Task<List<ItemListRow>> GetItemListAsync(MasterReportFilter filter);

        /// <summary>Item units with unit names and prices.</summary>
        Task<List<ItemUnitPriceRow>> GetItemUnitsAsync(MasterReportFilter filter);

        /// <summary>Price-list items, optionally narrowed to one list.</summary>
        Task<List<PriceListPriceRow>> GetPriceListPricesAsync(MasterReportFilter filter);

        /// <summary>Items failing the quality check.</summary>
        Task<List<MasterDataIssueRow>> GetItemIssuesAsync(MasterReportFilter filter);

        /// <summary>Clients/suppliers.</summary>
        Task<List<ClientListRow>> GetClientListAsync(char typeCode, MasterReportFilter filter);

        /// <summary>Clients/suppliers failing the quality check.</summary>
        Task<List<MasterDataIssueRow>> GetClientIssuesAsync(char typeCode, MasterReportFilter filter);

        /// <summary>One row per recipe with its output item.</summary>
        Task<List<BOMListRow>> GetBOMListAsync(MasterReportFilter filter);

        /// <summary>One recipe's component lines.</summary>
        Task<List<BOMComponentRow>> GetBOMComponentsAsync(MasterReportFilter filter);

        /// <summary>Warehouse master.</summary>
        Task<List<WarehouseListRow>> GetWarehouseListAsync(MasterReportFilter filter, List<int> branchIds);

        /// <summary>Warehouse × group/user/user-group grants.</summary>
        Task<List<WarehouseAccessRow>> GetWarehouseAccessAsync(MasterReportFilter filter, List<int> branchIds);

        /// <summary>The chart of accounts.</summary>
        Task<List<AccountListRow>> GetChartOfAccountsAsync(MasterReportFilter filter, List<int> branchIds);

        /// <summary>Accounts failing the quality check.</summary>
        Task<List<MasterDataIssueRow>> GetAccountIssuesAsync(List<int> branchIds);
    }
}
