/*
 * Exercises two in-place repairs of a tenant database: the master repository's OptimizeFiscalDb,
 * run for a company, and CreditLeftoverGuard.RepairAsync, run on an open connection. Each test
 * first creates real documents through the repositories. It then uses raw SQL over Dapper to put
 * the schema or the rows back into an older shape, runs the repair, and checks the result through
 * information_schema, direct queries and the repositories. The journal test runs Optimize twice to
 * show that a second pass changes nothing. The leftover test calls the repair twice and expects
 * the second call to report no work.
 */
using Dapper;
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.TransactionRep;
using FiscalApp.Models.TransModels.PurchaseModels;
using FiscalApp.Tests.Purchases;
using FiscalApp.Tests.Sales;
using FiscalApp.Tests.Stock;
using MySqlConnector;
using Xunit;

namespace FiscalApp.Tests.Maintenance
{
    // Schema upgrade and optimise with the repairs it runs on live data, and the credit leftover repair:
    // they change the company's schema and old rows, so the class has a company of its own.
    public class DatabaseRepairTests : IClassFixture<TenantFixture>
    {
        private readonly TenantFixture _t;
        public DatabaseRepairTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task Optimize_brings_an_older_tenant_schema_up_to_date_and_keeps_its_data()
        {
            var ctx = _t.SignIn();
            var item = await StockSetup.NewItemAsync(ctx, "UPGRADE");
            // Seven units are received here and checked at the end, to show that the upgrade kept
            // existing stock.
            await StockSetup.ReceiveAsync(ctx, item, 7, 10);
            using var cn = new MySqlConnection(ctx.ConnectionString);
            // what a tenant made before these parts of the schema were added lacks
            await cn.ExecuteAsync(@"ALTER TABLE TblUnits DROP COLUMN UneceCode;
                ALTER TABLE TblActivityLog DROP INDEX IX_TblActivityLog_CreatedAt;
                ALTER TABLE TblStockLedger MODIFY COLUMN UnitCost DECIMAL(18,2) NULL;
                DROP TRIGGER trg_StockLedger_CostQueue_Ins; DROP TRIGGER trg_StockLedger_CostQueue_Upd; DROP TRIGGER trg_StockLedger_CostQueue_Del;
                DROP TABLE TblSavedDescription;");

            Assert.True(await _t.Master.OptimizeFiscalDb(_t.CompanyId));

            // Each check below answers one of the changes above: the column and the index are
            // back, UnitCost has six decimal places again instead of two, the three dropped
            // triggers exist again, and the dropped table is recreated empty.
            Assert.Equal(1, await cn.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'TblUnits' AND COLUMN_NAME = 'UneceCode'"));
            Assert.Equal(1, await cn.ExecuteScalarAsync<int>(
                "SELECT COUNT(DISTINCT INDEX_NAME) FROM information_schema.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND INDEX_NAME = 'IX_TblActivityLog_CreatedAt'"));
            Assert.Equal(6, await cn.ExecuteScalarAsync<int>(
                "SELECT NUMERIC_SCALE FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'TblStockLedger' AND COLUMN_NAME = 'UnitCost'"));
            Assert.Equal(3, await cn.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM information_schema.TRIGGERS WHERE TRIGGER_SCHEMA = DATABASE() AND EVENT_OBJECT_TABLE = 'tblstockledger'"));
            Assert.Equal(0, await cn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM TblSavedDescription"));
            Assert.Equal(7m, await SalesSetup.OnHandAsync(ctx, item.ItemId));
        }

        [Fact]
        public async Task Optimize_turns_a_vendor_refund_journal_posted_the_wrong_way_round_and_leaves_it_once_right()
        {
            var ctx = _t.SignIn();
            var item = await StockSetup.NewItemAsync(ctx, "REFUND");
            var vendorId = await PurchaseSetup.NewVendorAsync(ctx);
            // A bill for 10 units at 10, then a vendor return of 2 of them, gives the vendor a
            // credit that the refund below pays out.
            var bill = PurchaseSetup.NewBill(ctx, vendorId, item, qty: 10, rate: 10);
            Assert.True(await PurchaseSetup.Bills(ctx).AddAsync(bill));
            Assert.True(await PurchaseSetup.VendorCredits(ctx).AddAsync(PurchaseSetup.NewReturn(ctx, bill, qty: 2)));
            var refund = new VendorCreditRefund
            {
                VchDateTime = DateTime.Today, BranchId = 1, VendorId = vendorId, PaidFromAccId = StockSetup.Cash, RefundAmount = 21, UserIdAdd = _t.Login.TenantAppUserId
            };
            Assert.True(await new VendorCreditRefundRepository(ctx).AddAsync(refund));
            using var cn = new MySqlConnection(ctx.ConnectionString);
            // Reads the balance rows of the refund's journal, ordered by TrId so two reads can be
            // compared position by position.
            const string balancesSql = @"SELECT ab.TrId, ab.AccBalance FROM TblAccountBalance ab JOIN TblJournalEntry je ON je.Id = ab.TrId
                WHERE je.RefType = 'VendorCreditRefund' AND je.RefTrId = @Id ORDER BY ab.TrId";
            // The correct balances are captured before the rows are damaged, so the repair can be
            // checked against them.
            var balances = (await cn.QueryAsync<(int, decimal)>(balancesSql, new { refund.Id })).ToList();
            // the journal an older version posted: cash credited, the vendor debited, and the balance rows signed to match
            await cn.ExecuteAsync(@"UPDATE TblAccountBalance ab JOIN TblJournalEntry je ON je.Id = ab.TrId SET ab.AccBalance = -ab.AccBalance
                    WHERE je.RefType = 'VendorCreditRefund' AND je.RefTrId = @Id;
                UPDATE TblJournalEntry SET DrAmount = CASE WHEN AccId = @Cash THEN 0 ELSE 21 END, CrAmount = CASE WHEN AccId = @Cash THEN 21 ELSE 0 END
                    WHERE RefType = 'VendorCreditRefund' AND RefTrId = @Id;", new { refund.Id, StockSetup.Cash });

            // The first pass must put the journal right, and the second must leave the corrected
            // journal exactly as it is.
            for (var run = 1; run <= 2; run++)
            {
                await _t.Master.OptimizeFiscalDb(_t.CompanyId);

                var je = await PurchaseSetup.JournalAsync(ctx, "VendorCreditRefund", refund.Id);
                // After repair, cash shows +21 and payable shows −21, the opposite signs to the
                // journal the UPDATE wrote.
                Assert.Equal((21m, -21m), (je[StockSetup.Cash], je[PurchaseSetup.Payable]));
                // No journal line may carry both a debit and a credit after the repair.
                Assert.Equal(0, await cn.ExecuteScalarAsync<int>(
                    "SELECT COUNT(*) FROM TblJournalEntry WHERE RefType = 'VendorCreditRefund' AND RefTrId = @Id AND DrAmount <> 0 AND CrAmount <> 0", new { refund.Id }));
                // The balance rows must match the values captured before the damage, on both
                // passes.
                Assert.Equal(balances, await cn.QueryAsync<(int, decimal)>(balancesSql, new { refund.Id }));
            }
            // the credit the refund paid out of is current: the leftover repair Optimize runs leaves it alone
            Assert.Equal(0, await cn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM TblCreditLeftoverLog WHERE PoolTable LIKE 'TblVendor%'"));
        }

        [Fact]
        public async Task Repair_detaches_a_credit_left_behind_by_a_deleted_receipt_and_keeps_a_live_one()
        {
            var ctx = _t.SignIn();
            var item = await StockSetup.NewItemAsync(ctx, "CREDIT");
            await StockSetup.ReceiveAsync(ctx, item, 10, 12.5m);
            var payments = SalesSetup.Payments(ctx);
            // Two customers, each with an invoice, so that one credit can be orphaned while the
            // other stays live.
            var (gone, kept) = (await StockSetup.NewClientAsync(ctx, 'C', "Leftover customer"), await StockSetup.NewClientAsync(ctx, 'C', "Live credit customer"));
            // A receipt of 100 against an invoice of 84 leaves 16 as credit; the receipt of 90 for
            // the other customer leaves 6.
            var goneReceipt = SalesSetup.Receipt(ctx, gone, 100, (await SalesSetup.InvoicedAsync(ctx, gone, item), 84));
            Assert.True(await payments.AddAsync(goneReceipt));
            Assert.True(await payments.AddAsync(SalesSetup.Receipt(ctx, kept, 90, (await SalesSetup.InvoicedAsync(ctx, kept, item), 84))));
            using var cn = new MySqlConnection(ctx.ConnectionString);
            // Opened before use, because the same connection is passed to RepairAsync as well as
            // used by Dapper.
            await cn.OpenAsync();
            // an older version deleted receipts without their credit rows
            await cn.ExecuteAsync("DELETE FROM TblCustomerPaymentMaster WHERE Id = @Id", new { goneReceipt.Id });

            // The first count is 1, for the single credit whose receipt was deleted, and the
            // second stays 0.
            Assert.Equal((1, 0), await CreditLeftoverGuard.RepairAsync(cn));

            Assert.Empty(await payments.GetOpenCreditsAsync(gone));
            // The live customer's credit is untouched: 90 − 84 = 6 remains.
            Assert.Equal(6m, Assert.Single(await payments.GetOpenCreditsAsync(kept)).RemainingAmount);
            Assert.Equal("Source document missing", await cn.ExecuteScalarAsync<string>(
                "SELECT Reason FROM TblCreditLeftoverLog WHERE PoolTable = 'TblCustomerCredit' AND PartyId = @gone AND Action = 'Detached'", new { gone }));
            // A second run finds nothing left to do, so repeating the repair is harmless.
            Assert.Equal((0, 0), await CreditLeftoverGuard.RepairAsync(cn));
        }
    }
}
