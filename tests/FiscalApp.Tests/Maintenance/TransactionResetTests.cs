/*
 * Tests SystemMaintenanceRepository.ResetAllTransactionsAsync on a company that holds a stock
 * receipt, an invoice and a customer receipt. The first test checks that document, ledger, journal
 * and log tables are emptied, while accounts and the item stay and document numbering starts
 * again. The second test adds an unlisted table that has RefType and RefTrId columns. It checks
 * that the reset throws an error naming that table and that stock is left as it was.
 */
using Dapper;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Tests.Sales;
using FiscalApp.Tests.Stock;
using MySqlConnector;
using Xunit;

namespace FiscalApp.Tests.Maintenance
{
    // Reset all transactions wipes every document of the company, so the class has a company of its own.
    public class TransactionResetTests : IClassFixture<TenantFixture>
    {
        private readonly TenantFixture _t;
        public TransactionResetTests(TenantFixture t) => _t = t;

        /// <summary>
        /// The table name is placed straight into the SQL; here it only ever receives literal names
        /// from this class.
        /// </summary>
        private static Task<long> CountAsync(MySqlConnection cn, string table) => cn.ExecuteScalarAsync<long>($"SELECT COUNT(*) FROM {table}");

        [Fact]
        public async Task Reset_clears_every_document_and_ledger_row_keeps_the_masters_and_numbers_start_again()
        {
            var ctx = _t.SignIn();
            var item = await StockSetup.NewItemAsync(ctx, "RESET");
            await StockSetup.ReceiveAsync(ctx, item, 10, 12.5m);
            var customerId = await StockSetup.NewClientAsync(ctx, 'C', "Reset customer");
            var invoice = await SalesSetup.InvoicedAsync(ctx, customerId, item);
            Assert.True(await SalesSetup.Payments(ctx).AddAsync(SalesSetup.Receipt(ctx, customerId, 100, (invoice, 84))));
            using var cn = new MySqlConnection(ctx.ConnectionString);
            // The account count is taken first, so the reset can be shown to keep the chart of
            // accounts.
            var accounts = await CountAsync(cn, "TblAccount");

            var result = await new SystemMaintenanceRepository(ctx).ResetAllTransactionsAsync();

            // every listed table exists in the tenant schema, except the e-invoice submissions kept in the master database
            Assert.Equal(new[] { "TblEInvoiceSubmission" }, result.TablesNotFound);
            foreach (var table in new[] { "TblInvoiceMaster", "TblInvoiceDetail", "TblCustomerPaymentMaster", "TblCustomerCredit", "TblInventoryAdjustment",
                                          "TblStockLedger", "TblJournalEntry", "TblAccountBalance", "TblActivityLog" })
                Assert.Equal(0, await CountAsync(cn, table));
            Assert.Equal(accounts, await CountAsync(cn, "TblAccount"));
            Assert.Equal(1, await cn.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM TblItem WHERE ItemId = @ItemId", new { item.ItemId }));
            // With the stock ledger cleared, the item has nothing on hand.
            Assert.Equal(0m, await SalesSetup.OnHandAsync(ctx, item.ItemId));
            // The first receipt after the reset gets id 1, so the reset restarts the document
            // numbering.
            Assert.Equal(1, (await StockSetup.ReceiveAsync(ctx, item, 5, 10)).Id);
        }

        [Fact]
        public async Task Reset_stops_before_clearing_anything_when_a_table_refers_to_documents_but_is_not_in_its_list()
        {
            var ctx = _t.SignIn();
            var item = await StockSetup.NewItemAsync(ctx, "BLOCKED");
            await StockSetup.ReceiveAsync(ctx, item, 3, 10);
            using var cn = new MySqlConnection(ctx.ConnectionString);
            // a table an add-on made, linking rows to documents, that the reset list doesn't know
            await cn.ExecuteAsync("CREATE TABLE TblAddOnDocumentNote (Id INT PRIMARY KEY AUTO_INCREMENT, RefType VARCHAR(40), RefTrId INT)");
            // The finally block drops the table even when an assert fails; while the table exists,
            // the other reset test in this class's company would be refused too.
            try
            {
                var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => new SystemMaintenanceRepository(ctx).ResetAllTransactionsAsync());

                Assert.Contains("TblAddOnDocumentNote", refused.Message, StringComparison.OrdinalIgnoreCase);
                // The 3 units received earlier are still on hand, so the refusal came before
                // anything was cleared.
                Assert.Equal(3m, await SalesSetup.OnHandAsync(ctx, item.ItemId));
            }
            finally
            {
                await cn.ExecuteAsync("DROP TABLE TblAddOnDocumentNote");
            }
        }
    }
}
