/*
 * Declares the chart-of-accounts contract on top of IMasterRepository<Account>: account, group and
 * type lookups, balance queries, bulk creation, and the ledger report with its Excel export.
 */
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.NonDBModels;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FiscalApp.Lib.Repositories.AccountRepo
{
    /// <summary>
    /// Account (chart-of-account) master repository, with the account ledger report and tree view.
    /// </summary>
    public interface IAccountRepository : IMasterRepository<Account>
    {
        Task<IEnumerable<Account>> GetChartOfAccountsTreeAsync();
        Task<IEnumerable<Account>> GetAccountsAsync(int[]? accTypes = null);
        Task<IEnumerable<Account>> GetAccountGroupsAsync(int[]? accTypes = null);
        Task<IEnumerable<AccountType>> GetAccountTypesAsync();
        Task<AccountType> GetAccountTypeByIdAsync(int typeId);

        Task<decimal> GetCurrentBalanceAsync(int id);

        /// <summary>Creates several accounts at once.</summary>
        Task<int> AddManyAsync(AccountBulkCreateRequest request);

        /// <summary>Per-account Dr/Cr/net. excludeRefType/excludeRefTrId leave out one document's rows.</summary>
        Task<IEnumerable<AccountDrCrBalance>> GetDrCrBalancesAsync(int[] accIds, string? excludeRefType = null, int? excludeRefTrId = null);

        /// <summary>
        /// The result may be null; branchId and projectId are optional filters that default to
        /// null.
        /// </summary>
        Task<AccountLedgerResult?> GetAccountLedgerAsync(int accId, DateTime fromDate, DateTime toDate, int? branchId = null, int? projectId = null);
        /// <summary>
        /// Takes the same range and filters as GetAccountLedgerAsync, but branchId and projectId
        /// have no defaults, and the workbook comes back as bytes.
        /// </summary>
        Task<byte[]> ExportLedgerToExcelAsync(int accId, DateTime fromDate, DateTime toDate, int? branchId, int? projectId);
    }
}
