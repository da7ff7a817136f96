/*
 * Checks that settling a POS sale moves stock out at its received cost and posts the matching
 * ledger lines. Each test signs in as the owner, makes a priced item, receives stock for it, and
 * builds a till through PosSetup. It then opens a shift as the till's cashier and settles an
 * order. Finally it reads the stock summary and sums the sale invoice's journal lines per account
 * as debit minus credit, so a positive figure is a net debit and a negative one a net credit.
 */
using Dapper;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.ReportRepo.StockReportRepo;
using FiscalApp.Models;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.PosModels;
using FiscalApp.Tests.Stock;
using MySqlConnector;
using Xunit;

namespace FiscalApp.Tests.Pos
{
    /// <summary>
    /// Tests in the "pos" collection share one TenantFixture company, so the POS settings and roles
    /// PosSetup saves once are reused, and these tests never run in parallel with the other POS
    /// test classes.
    /// </summary>
    [Collection("pos")]
    public class PosSaleTests
    {
        private readonly TenantFixture _t;
        public PosSaleTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task A_settled_sale_issues_stock_at_cost_and_posts_cash_sales_vat_and_cogs()
        {
            var owner = _t.SignIn();
            // Sells at 20 a piece; PosSetup gives it 5% VAT, so one unit costs the customer 21.
            var item = await PosSetup.NewItemAsync(owner, "SALE", 20);
            // Ten units come in at 12.5 each; that cost, not the selling price, is what the sale
            // later moves out of inventory.
            await StockSetup.ReceiveAsync(owner, item, 10, 12.5m);
            var till = await PosSetup.NewTillAsync(_t, item);

            var sales = PosSetup.Sales(till.AsCashier());
            var screen = await sales.GetScreenAsync(till.Token, till.CashierId);
            // The screen lists the tenders set up for the company, and the cash one is picked by
            // type because its id is assigned by the database.
            var cash = screen.Tenders.Single(x => x.TenderType == PosTenderType.Cash).Id;
            await sales.OpenShiftAsync(till.Token, till.CashierId, new PosOpenShiftRequest());

            var order = PosSetup.Order(PosOrderMode.QuickService, (item, 3));
            // Three units at 20 come to 60 net, plus 3 of VAT at 5%, for a total of 63.
            Assert.Equal(63m, (await sales.PreviewTotalsAsync(till.Token, till.CashierId, order)).TotalAmount);
            // The payment covers the 63 owed, while the cashier is handed 100, so the difference
            // has to come back as change.
            var sale = await sales.SettleAsync(till.Token, till.CashierId, new PosSettleRequest { Order = order, Payments = { PosSetup.Pay(cash, 63, 100) } });
            // The change due is 100 tendered less 63 owed, which is 37.
            Assert.Equal((63m, 37m), (sale.TotalAmount, sale.ChangeDue));

            var row = (await new StockReportRepository(owner).GetStockSummaryAsync(item.ItemId, 1, null)).Single();
            // After the sale, 10 − 3 = 7 units remain, valued at 7 × 12.5 = 87.5.
            Assert.Equal((7m, 87.5m), (row.OnHandQty, row.StockValue));
            using var cn = new MySqlConnection(owner.ConnectionString);
            // The summed columns have no names, so Dapper fills the tuple by column position, and
            // each account's net is its debits less its credits.
            var je = (await cn.QueryAsync<(int AccId, decimal Dr, decimal Cr)>(
                "SELECT AccId, SUM(DrAmount), SUM(CrAmount) FROM TblJournalEntry WHERE RefType = 'Invoice' AND RefTrId = @Id GROUP BY AccId", new { Id = sale.InvoiceId }))
                .ToDictionary(r => r.AccId, r => r.Dr - r.Cr);
            // Cash takes the full 63 as a debit, sales and VAT are credited 60 and 3, and cost of
            // 3 × 12.5 = 37.5 moves from inventory to COGS.
            Assert.Equal(63m, je[PosSetup.Cash]);
            Assert.Equal(-60m, je[StockSetup.SalesGoods]);
            Assert.Equal(-3m, je[StockSetup.OutputVat]);
            Assert.Equal(37.5m, je[StockSetup.Cogs]);
            Assert.Equal(-37.5m, je[StockSetup.Inventory]);

            // InvoiceId is nullable on the result; the ! relies on every settled sale having
            // produced an invoice.
            var receipt = (await sales.GetReceiptAsync(till.Token, till.CashierId, (int)sale.InvoiceId!))!;
            Assert.Equal((sale.FullVchNo, 63m, 37m), (receipt.FullVchNo, receipt.TotalAmount, receipt.ChangeGiven));
        }

        [Fact]
        public async Task A_menu_item_sells_by_its_portions_and_issues_their_recipe_ingredients_at_cost()
        {
            var owner = _t.SignIn();
            var flour = await PosSetup.NewItemAsync(owner, "FLOUR", 5);
            await StockSetup.ReceiveAsync(owner, flour, 10, 4m);
            var items = new ItemRepository(owner, new UnitRepository(owner));
            // The dish is sold by portion: each portion has its own price and a recipe of flour,
            // which is the stock the sale actually draws down.
            var burger = new Item
            {
                TypeId = ItemType.Dish, ItemCode = "BRG-" + flour.ItemCode, ItemName = "Burger " + flour.ItemCode, CatId = await StockSetup.CategoryAsync(owner),
                BaseUnitId = StockSetup.Pieces, DefUnitSale = StockSetup.Pieces, AccIdAsset = StockSetup.Inventory, AccIdIncome = StockSetup.SalesGoods, AccIdCogs = StockSetup.Cogs,
                DefSalesTaxId = StockSetup.Vat5, DefPurchaseTaxId = StockSetup.Vat5, IsActive = 1, UserIdAdd = _t.Login.TenantAppUserId,
                Portions = new List<MenuItemPortion>
                {
                    new() { Name = "Regular", Price = 30, IsActive = true, Recipe = { new MenuItemRecipeLine { IngredientItemId = flour.ItemId, UnitId = StockSetup.Pieces, Qty = 0.25m } } },
                    new() { Name = "Large", Price = 40, IsActive = true, Recipe = { new MenuItemRecipeLine { IngredientItemId = flour.ItemId, UnitId = StockSetup.Pieces, Qty = 0.5m } } }
                }
            };
            Assert.True(await items.AddAsync(burger));
            // Portion ids are only known once the item has been saved, so the item is read back
            // and its portions are keyed by name for the order lines.
            var portions = (await items.GetByIdAsync(burger.ItemId)).Portions!.ToDictionary(p => p.Name, p => p.Id);
            var till = await PosSetup.NewTillAsync(_t, burger);
            // Only the card tender is needed here, so the cash id is discarded.
            var (_, card) = await PosSetup.TendersAsync(owner);

            var sales = PosSetup.Sales(till.AsCashier());
            await sales.OpenShiftAsync(till.Token, till.CashierId, new PosOpenShiftRequest());
            var order = new PosOrder
            {
                OrderType = PosOrderMode.QuickService,
                Lines =
                {
                    new PosOrderLine { LineKey = "r", LineKind = PosLineKind.Main, ItemId = burger.ItemId, PortionId = portions["Regular"], Qty = 2 },
                    new PosOrderLine { LineKey = "l", LineKind = PosLineKind.Main, ItemId = burger.ItemId, PortionId = portions["Large"], Qty = 1 }
                }
            };
            // Two Regular at 30 plus one Large at 40 make 100 net; 5% VAT adds 5, so the card pays
            // 105.
            var sale = await sales.SettleAsync(till.Token, till.CashierId, new PosSettleRequest { Order = order, Payments = { PosSetup.Pay(card, 105) } });

            var row = (await new StockReportRepository(owner).GetStockSummaryAsync(flour.ItemId, 1, null)).Single();
            // Flour used is 2 × 0.25 + 0.5 = 1, which leaves 9 units at 4 = 36, and that 4 is the
            // COGS posted in the next check.
            Assert.Equal((9m, 36m), (row.OnHandQty, row.StockValue));
            using var cn = new MySqlConnection(owner.ConnectionString);
            var je = (await cn.QueryAsync<(int AccId, decimal Net)>(
                "SELECT AccId, SUM(DrAmount - CrAmount) FROM TblJournalEntry WHERE RefType = 'Invoice' AND RefTrId = @Id GROUP BY AccId", new { Id = sale.InvoiceId }))
                .ToDictionary(r => r.AccId, r => r.Net);
            // The card payment lands on the card clearing account PosSetup set on the card tender,
            // not on the cash account.
            Assert.Equal((105m, -100m, -5m, 4m, -4m), (je[PosSetup.CardClearing], je[StockSetup.SalesGoods], je[StockSetup.OutputVat], je[StockSetup.Cogs], je[StockSetup.Inventory]));
        }
    }
}
