/*
 * Checks the rules that stock and ledger postings rest on, using a shared tenant. With negative
 * stock off, an issue beyond the quantity on hand and the cancelling of a receipt whose stock is
 * already sold are both refused. An invoice's cost of goods follows the item's costing method, and
 * the stock ledger and the journal agree on it. An invoice that mixes warehouses is refused while
 * multi-warehouse transactions are off. A journal voucher off by a fraction of a cent is rejected
 * at posting with nothing saved.
 */
using Dapper;
using FiscalApp.Lib.Repositories.FinancialRepo;
using FiscalApp.Lib.Repositories.InventoryRepo;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.ReportRepo.StockReportRepo;
using FiscalApp.Models;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.TransModels.FinancialModels;
using FiscalApp.Models.TransModels.SalesModels;
using MySqlConnector;
using Xunit;

namespace FiscalApp.Tests.Stock
{
    // The rules stock and ledger postings rest on.
    [Collection("tenant")]
    public class PostingRuleTests
    {
        private readonly TenantFixture _t;
        public PostingRuleTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task Without_negative_stock_neither_an_over_issue_nor_taking_back_a_receipt_already_sold_is_allowed()
        {
            var ctx = _t.SignIn();
            var item = await StockSetup.NewItemAsync(ctx, "NEG");
            var receipt = await StockSetup.ReceiveAsync(ctx, item, 3, 10);
            var invoices = StockSetup.Invoices(ctx);
            var customerId = await StockSetup.CustomerAsync(ctx);

            // Only 3 have been received at this point, so issuing 5 is refused.
            var over = await Assert.ThrowsAnyAsync<Exception>(() => invoices.AddAsync(StockSetup.NewInvoice(ctx, customerId, item, qty: 5, rate: 20)));
            Assert.Contains("Insufficient stock", over.Message);

            // Issuing 2 of the 3 succeeds and leaves 1 on hand.
            Assert.True(await invoices.AddAsync(StockSetup.NewInvoice(ctx, customerId, item, qty: 2, rate: 20)));
            var units = new UnitRepository(ctx);
            var adjustments = new InventoryAdjustmentRepository(ctx, new ItemRepository(ctx, units), units);
            // Two of the 3 received are sold, so cancelling the receipt would take out more than
            // the 1 left.
            var back = await Assert.ThrowsAnyAsync<Exception>(() => adjustments.CancelAsync(receipt.Id, "Wrong count", _t.Login.TenantAppUserId));
            Assert.Contains("already been used", back.Message);

            // After both refusals, on hand is still the 3 received less the 2 sold.
            Assert.Equal(1m, (await new StockReportRepository(ctx).GetStockSummaryAsync(item.ItemId, 1, null)).Single().OnHandQty);
        }

        [Theory]
        [InlineData(CostingMethod.Fifo, 50)]
        [InlineData(CostingMethod.MovingAverage, 65)]
        public async Task An_issue_is_costed_from_its_receipts_by_the_items_costing_method(CostingMethod method, decimal cogs)
        {
            var ctx = _t.SignIn();
            // The costing method is passed to the item as its integer value, which picks the case
            // of the theory.
            var item = await StockSetup.NewItemAsync(ctx, "COST", (int)method);
            await StockSetup.ReceiveAsync(ctx, item, 5, 10);
            await StockSetup.ReceiveAsync(ctx, item, 10, 16);

            var invoice = StockSetup.NewInvoice(ctx, await StockSetup.CustomerAsync(ctx), item, qty: 5, rate: 20);
            Assert.True(await StockSetup.Invoices(ctx).AddAsync(invoice));

            using var cn = new MySqlConnection(ctx.ConnectionString);
            // The cost in the stock ledger (base quantity times unit cost over the invoice's rows)
            // must equal the debit to the cost-of-goods account.
            Assert.Equal(cogs, await cn.ExecuteScalarAsync<decimal>(
                "SELECT SUM(BaseQty * UnitCost) FROM TblStockLedger WHERE RefType = 'Invoice' AND RefTrId = @Id", new { invoice.Id }));
            Assert.Equal(cogs, await cn.ExecuteScalarAsync<decimal>(
                "SELECT SUM(DrAmount) FROM TblJournalEntry WHERE RefType = 'Invoice' AND RefTrId = @Id AND AccId = @Cogs", new { invoice.Id, Cogs = StockSetup.Cogs }));
            // The two receipts hold 130 between them; FIFO costs the five sold at 50, moving
            // average at 65 (13 a unit), and the value left on hand is 130 less that cost.
            Assert.Equal(130m - cogs, (await new StockReportRepository(ctx).GetStockSummaryAsync(item.ItemId, 1, null)).Single().StockValue);
        }

        [Fact]
        public async Task With_multi_warehouse_transactions_off_an_invoice_line_from_another_warehouse_is_refused()
        {
            var ctx = _t.SignIn();
            var item = await StockSetup.NewItemAsync(ctx, "WHS");
            var warehouses = new WarehouseRepository(ctx);
            Assert.True(await warehouses.AddAsync(new Warehouse { BranchId = 1, Code = "WH-SIDE", Name = "Side Store" }));
            // The helper's line and the line added here name different warehouses, the second
            // being the new side store.
            var invoice = StockSetup.NewInvoice(ctx, await StockSetup.CustomerAsync(ctx), item, qty: 1, rate: 20);
            invoice.Details.Add(new InvoiceDetail { ItemId = item.ItemId, UnitId = item.BaseUnitId, TaxId = StockSetup.Vat5, Qty = 1, Rate = 20,
                WarehouseId = (await warehouses.GetAllAsync()).Single(w => w.Name == "Side Store").Id });

            var mixed = await Assert.ThrowsAnyAsync<Exception>(() => StockSetup.Invoices(ctx).AddAsync(invoice));
            Assert.Contains("All lines must use the same warehouse", mixed.Message);
        }

        [Fact]
        public async Task An_unbalanced_journal_is_refused_when_posted()
        {
            var ctx = _t.SignIn();
            var vouchers = new JournalVoucherRepository(ctx);
            // balanced to the cent (the voucher's own check) but not to the posting precision
            var jv = new JournalVoucherMaster
            {
                VchDateTime = DateTime.Today, BranchId = 1, CurrencyId = 5, ExchangeRate = 1, Status = JournalVoucherStatus.Approved,
                Narration = "Unbalanced", UserIdAdd = _t.Login.TenantAppUserId,
                Details = new List<JournalVoucherDetail>
                {
                    new() { AccId = StockSetup.Cash, DrAmount = 100.004m },
                    new() { AccId = StockSetup.OpeningEquity, CrAmount = 100m }
                }
            };

            // To the cent both sides are 100.00, but at the finer posting precision the debit
            // exceeds the credit by 0.004, so the add fails.
            var ex = await Assert.ThrowsAnyAsync<Exception>(() => vouchers.AddAsync(jv));
            Assert.Contains("Posting aborted", ex.Message);
            using var cn = new MySqlConnection(ctx.ConnectionString);
            // No voucher with this narration remains, so the refused posting left nothing saved.
            Assert.Equal(0, await cn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM TblJournalVoucherMaster WHERE Narration = 'Unbalanced'"));
        }
    }
}
