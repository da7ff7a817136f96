using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;

namespace FiscalApp.Lib.Repositories.CommonRep
{
    public class SystemMaintenanceRepository : MasterBase, ISystemMaintenanceRepository
    {
        public SystemMaintenanceRepository(ITenantContext tenantContext) : base(tenantContext)
        {
        }

        // ── Transaction tables: document headers, lines, their settlements and the logs tied
        //    to them. Listed children-before-parents so each table clears before a table it
        //    references. Nothing else in the database is touched: items, accounts, customers,
        //    vendors, users, employees, banks, settings and every ledger keep their data.

        private static readonly string[] TransactionTables =
        {
            // journal
            "TblJournalEntry", "TblAccountBalance",
            // sales
            "TblEstimateDetail", "TblEstimateMaster",
            "TblSalesOrderDetail", "TblSalesOrderMaster",
            "TblDeliveryNoteDetail", "TblDeliveryNoteMaster",
            "TblPostDeliveryNoteDetail", "TblPostDeliveryNoteMaster",
            "TblInvoiceDetail", "TblInvoiceMaster",
            "TblCreditNoteDetail", "TblCreditNoteMaster",
            "TblCustomerPaymentDetail", "TblCustomerPaymentMaster",
            "TblGroupReceiptMaster",
            "TblCustomerCreditUsage", "TblCustomerCreditRefund", "TblCustomerCredit",
            "TblCreditLeftoverLog",
            "TblCustomerOpeningBalance",
            "TblPDCReceiptDetail", "TblPDCReceipt",
            "TblEInvoiceSubmission", "TblEInvoiceRecord",
            // purchases
            "TblPurchaseOrderDetail", "TblPurchaseOrderMaster",
            "TblGoodsReceiptDetail", "TblGoodsReceiptMaster",
            "TblBillDetail", "TblBillMaster",
            "TblVendorCreditDetail", "TblVendorCreditMaster",
            "TblVendorCreditUsage", "TblVendorCreditRefund", "TblVendorCredit",
            "TblVendorPaymentDetail", "TblVendorPaymentMaster",
            "TblVendorOpeningBalance",
            "TblPDCPaymentDetail", "TblPDCPayment",
            "TblLandedCostAllocationDetail", "TblLandedCostAllocationSource", "TblLandedCostAllocation",
            "TblLandedCostBillAssignment",
            // manufacturing
            "TblBuildAssemblyDraftOutputBatch", "TblBuildAssemblyDraftBatch",
            "TblBuildAssemblyDetail", "TblBuildAssembly", "TblAssemblyRequest",
            // stock
            "TblInventoryAdjustmentDraftBatch", "TblInventoryAdjustmentDetail", "TblInventoryAdjustment",
            "TblInventoryUsageDraftBatch", "TblInventoryUsageDetail", "TblInventoryUsage",
            "TblInventoryRequestDetail", "TblInventoryRequest",
            "TblStockTransferDetail", "TblStockTransfer",
            "TblStockCountLine", "TblStockCount",
            "TblPackingRecordDetail", "TblPackingRecord", "TblPackingRemainder",
            "TblDispatchEntry",
            "TblDocumentTempBatchAllocation",
            "TblStockLedger",
            "TblCostAdjustmentQueue",
            // finance
            "TblJournalVoucherDetail", "TblJournalVoucherMaster",
            "TblExpense", "TblFundTransfer",
            "TblBankDepositDetail", "TblBankDeposit",
            "TblBankReconciliationLine", "TblBankReconciliation",
            "TblAssetDepreciationLine", "TblAssetDepreciationRun", "TblAssetAdjustment",
            "TblFixedAsset",
            // POS
            "TblPosOrderDiscount", "TblPosOrderLine", "TblPosPayment",
            "TblPosOrder", "TblPosCashMovement", "TblPosShift", "TblPosPrintJob",
            // field sales / attendance / payroll
            "TblVanLocation", "TblVanDaySession", "TblAttendancePunch", "TblAttendanceDay",
            "TblPayrollLine", "TblPayrollEmployee", "TblPayrollRemovedEmployee", "TblPayrollRun",
            "TblSalaryPaymentDetail", "TblSalaryPayment",
            // memorized runs, attachments and logs
            "TblMemorizedTransactionRun",
            "TblTransactionDocument",
            "TblTransactionTaxLog",
            "TblActivityLog",
            "TblEmailLog"
        };

        // Tables that hold document-number columns but are kept on purpose. A new table referring
        // to documents must be cleared (above) or explicitly kept (here) — the guard below stops
        // the reset otherwise, because an uncleared table would land rows on new documents.
        private static readonly HashSet<string> KeptTablesWithDocumentColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "TblAccount", // opening-balance source markers; masters and balances are kept
            "TblBOMDetail" // SourceType says whether a BOM line takes an item or another BOM
        };

        // Every table holding a reference to documents is found from the schema itself — any
        // column named like a document link (TrId, ref type, source type, usage type, detail
        // ref) — so a new table referring to documents can never be added quietly and left
        // behind. The suffix match covers RefTrId and TaxTrId too.
        private static async Task EnsureEveryDocumentTableIsListedAsync(IDbConnection cn)
        {
            const string sql = @"
SELECT DISTINCT `TABLE_NAME` FROM information_schema.`COLUMNS`
WHERE `TABLE_SCHEMA` = DATABASE()
  AND (`COLUMN_NAME` LIKE '%TrId' OR `COLUMN_NAME` IN ('RefType', 'SourceType', 'UsageType', 'RefDtlId'));";

            var referencing = (await cn.QueryAsync<string>(sql))
                .Where(t => !TransactionTables.Contains(t, StringComparer.OrdinalIgnoreCase) &&
                            !KeptTablesWithDocumentColumns.Contains(t))
                .OrderBy(t => t)
                .ToList();

            if (referencing.Any())
            {
                throw new InvalidOperationException(
                    "Reset stopped before changing anything: these tables refer to documents but are not in the reset list, so their rows would attach to new documents with the same numbers: "
                    + string.Join(", ", referencing)
                    + ". Add them to SystemMaintenanceRepository (TransactionTables or KeptTablesWithDocumentColumns).");
            }
        }

        public async Task<ResetTransactionsResult> ResetAllTransactionsAsync()
        {
            using var cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();

            await EnsureEveryDocumentTableIsListedAsync(cn);

            const string existingSql = "SELECT `TABLE_NAME` FROM information_schema.`TABLES` WHERE `TABLE_SCHEMA` = DATABASE() AND `TABLE_TYPE` = 'BASE TABLE';";

            var existing = (await cn.QueryAsync<string>(existingSql))
                .GroupBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            var result = new ResetTransactionsResult();
            var failed = new List<string>();

            // Cleared one at a time with foreign-key checks off, because references to these
            // tables can exist outside the listed order. TRUNCATE is preferred; tables it can't
            // touch fall back to DELETE FROM followed by resetting the AUTO_INCREMENT.
            await cn.ExecuteAsync("SET FOREIGN_KEY_CHECKS = 0;");
            try
            {
                foreach (var table in TransactionTables)
                {
                    if (!existing.TryGetValue(table, out var actualName))
                    {
                        result.TablesNotFound.Add(table);
                        continue;
                    }
                    try
                    {
                        await cn.ExecuteAsync($"TRUNCATE TABLE `{actualName}`;", commandTimeout: 300);
                    }
                    catch
                    {
                        try
                        {
                            await cn.ExecuteAsync($"DELETE FROM `{actualName}`;", commandTimeout: 600);
                            await cn.ExecuteAsync($"ALTER TABLE `{actualName}` AUTO_INCREMENT = 1;", commandTimeout: 300);
                        }
                        catch (Exception ex)
                        {
                            failed.Add($"{actualName}: {ex.Message}");
                            continue;
                        }
                    }
                    result.TablesCleared++;
                }
            }
            finally
            {
                await cn.ExecuteAsync("SET FOREIGN_KEY_CHECKS = 1;");
            }

            if (failed.Count > 0)
            {
                throw new InvalidOperationException(
                    $"Reset finished with errors. {result.TablesCleared} tables cleared; could not clear: " + string.Join("; ", failed));
            }

            return result;
        }
    }
}
