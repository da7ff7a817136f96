/*
 * Builds the customer transactions report by taking the customer ledger rows from the shared
 * party-balance base class and, when asked, merging in cash-sale invoices read straight from the
 * invoice table. The static CustomerSide configuration tells the base class which tables, columns
 * and status codes describe the customer side. The cash-sale rows are interleaved by calendar day
 * and then given the running balance of the ledger row before them, so they show up without
 * changing any balance.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FiscalApp.Models;
using FiscalApp.Models.ReportModels;
using FiscalApp.Lib.Repositories.MultiTenancyRep;

namespace FiscalApp.Lib.Repositories.ReportRepo.ReceivablesReportRepo
{
    /// <summary>
    /// Extends the customer-side <see cref="PartyBalanceReportRepository"/> with the
    /// cash-sale transaction overlay required by the Customer Transactions page.
    /// </summary>
    public class ReceivablesReportRepository : PartyBalanceReportRepository, IReceivablesReportRepository
    {
        /// <summary>
        /// Status codes 2 and 5 here match the Statuses passed in the cash-sale query below, so
        /// both row sets count the same invoice states; OpenDocFilter names InvoiceMode 2.
        /// </summary>
        private static readonly PartySide CustomerSide = new PartySide(
            PartyColumn: "CustomerId",
            DocTable: "TblInvoiceMaster",
            DocLabel: "Invoice",
            DocStatuses: new[]
            {
                2,
                5
            },
            PaymentMasterTable: "TblCustomerPaymentMaster",
            PaymentDetailTable: "TblCustomerPaymentDetail",
            PaymentDetailDocColumn: "InvoiceId",
            PaymentConfirmedStatus: 2,
            OpeningTable: "TblCustomerOpeningBalance",
            OpeningActiveStatus: 1,
            CreditTable: "TblCustomerCredit",
            CreditNoteTable: "TblCreditNoteMaster",
            CreditNoteLabel: "Credit Note",
            CreditNoteSource: 2,
            OverPaymentSource: 1,
            RefundTable: "TblCustomerCreditRefund",
            RefundConfirmedStatus: 1,
            ControlAccountColumn: "AccIdReceivable",
            ControlAccountIsDebit: true,
            PdcTable: "TblPDCReceipt",
            PdcClearedAccountColumn: "ClearedToAccId",
            OpenDocFilter: "`InvoiceMode` = 2 /* Credit */");

        public ReceivablesReportRepository(ITenantContext tenantContext) : base(tenantContext) { }

        /// <summary>
        /// The base class reads Side to pick the customer tables and columns.
        /// </summary>
        protected override PartySide Side => CustomerSide;

        /// <summary>
        /// Returns Customer Transactions = Customer Ledger + cash-sale invoice rows.
        /// Cash sales are overlaid as display-only rows and the running Balance is
        /// recomputed across both row sets (cash-sale display rows take the balance
        /// of the preceding ledger row).
        /// </summary>
        public async Task<List<FiscalApp.Models.ReportModels.PartyTransactionRow>> GetCustomerTransactionsAsync(
            int customerId, List<int> branchIds, bool includeCashSales)
        {
            var rows = await GetPartyTransactionsAsync(customerId, branchIds);
            // Skips the overlay when cash sales are off, the customer id is zero or negative, or
            // no branch is given.
            if (!includeCashSales || customerId <= 0 || !branchIds.Any())
                return rows;

            const string sql = $@"
SELECT x.`VchDateTime` AS TranDate, 'Invoice' AS RefType, x.`Id` AS RefTrId, x.`FullVchNo` AS DocumentNo,
       b.`Name` AS BranchName, x.`TotalAmountWithTax` * x.`ExchangeRate` AS Amount, 1 AS IsCashSale
FROM `TblInvoiceMaster` x
INNER JOIN `TblBranch` b ON b.`Id` = x.`BranchId`
WHERE x.`CustomerId` = @CustomerId
  AND x.`InvoiceMode` = @CashMode
  AND x.`Status` IN @Statuses
  AND x.`BranchId` IN @BranchIds
ORDER BY x.`VchDateTime`, x.`Id`;";

            var cashRows = (
                await GetDataListAsync<PartyTransactionRow>(sql,
                    new
                    {
                        CustomerId = customerId,
                        CashMode = (int)InvoiceMode.Cash,
                        Statuses = new[] { 2, 5 },
                        BranchIds = branchIds
                    })).ToList();

            if (!cashRows.Any())
                return rows;

            // Sorts by calendar day only, putting ledger rows before cash rows on the same day;
            // the captured index keeps each set's original order within a day.
            var merged = rows.Concat(cashRows)
                .Select((r, i) => (r, i))
                .OrderBy(x => x.r.TranDate.Date)
                .ThenBy(x => x.r.IsCashSale)
                .ThenBy(x => x.i)
                .Select(x => x.r)
                .ToList();

            // A cash row that comes before every ledger row gets 0.
            decimal running = 0m;
            foreach (var t in merged)
            {
                // Ledger balances are left as they are; a cash row takes the last ledger balance,
                // for example 500 when it follows a ledger row showing 500 on the same day.
                if (t.IsCashSale)
                    t.Balance = running;
                else
                    running = t.Balance;
            }

            return merged;
        }
    }
}
