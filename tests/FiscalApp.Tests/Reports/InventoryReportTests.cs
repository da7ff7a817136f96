/*
 * Builds one item's stock history: 10 units received before the period, 5 bought inside it, and 8
 * sold today. It then checks every InventoryReportRepository report against that history, with one
 * filter and warehouse 1. The receipts and the sale must be posted before the reports are read.
 * The filter's AsOfDate is moved back a day at the end to check valuation before the sale.
 */
using FiscalApp.Lib.Repositories.ReportRepo.InventoryReportRepo;
using FiscalApp.Lib.Repositories.ReportRepo.StockReportRepo;
using FiscalApp.Models.ReportModels;
using FiscalApp.Tests.Purchases;
using FiscalApp.Tests.Sales;
using FiscalApp.Tests.Stock;
using Xunit;

namespace FiscalApp.Tests.Reports
{
    [Collection("tenant")]
    public class InventoryReportTests
    {
        private readonly TenantFixture _t;
        public InventoryReportTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task Inventory_reports_follow_an_items_receipts_and_sale_through_quantities_fifo_layers_and_value()
        {
            var ctx = _t.SignIn();
            // the company costs FIFO: 10 at 10, then 5 at 16; selling 8 leaves 2 at 10 and 5 at 16
            var item = await StockSetup.NewItemAsync(ctx, "INVENTORY", configure: i => i.ReorderLevel = 10);
            // Dated 20 days ago, before FromDate, so these 10 units form the opening quantity.
            await StockSetup.ReceiveAsync(ctx, item, 10, 10, DateTime.Today.AddDays(-20));
            var bill = PurchaseSetup.NewBill(ctx, await PurchaseSetup.NewVendorAsync(ctx), item, 5, 16);
            // Dated 10 days ago, inside the period, so the bill counts as quantity in.
            bill.VchDateTime = DateTime.Today.AddDays(-10);
            Assert.True(await PurchaseSetup.Bills(ctx).AddAsync(bill));
            await SalesSetup.InvoicedAsync(ctx, await StockSetup.CustomerAsync(ctx), item, qty: 8);
            var filter = new InventoryReportFilter { ItemId = item.ItemId, FromDate = DateTime.Today.AddDays(-15), ToDate = DateTime.Today, AsOfDate = DateTime.Today };
            var warehouses = new List<int> { 1 };
            var reports = new InventoryReportRepository(ctx);

            var summary = Assert.Single(await reports.GetInventorySummaryAsync(filter, warehouses));
            // Closing quantity is 10 + 5 − 8 = 7.
            Assert.Equal((10m, 5m, 8m, 7m, "Low Stock"), (summary.OpeningQty, summary.QtyIn, summary.QtyOut, summary.ClosingQty, summary.StockStatusText));
            Assert.Equal(new[] { ("Opening", 10m), ("Bill", 15m), ("Invoice", 7m) }, (await reports.GetStockMovementAsync(filter, warehouses)).Select(r => (r.RefType, r.Balance)));
            // The sale of 8 is taken from the first layer, leaving 2 at 10; the second layer of 5
            // at 16 is untouched.
            Assert.Equal(new[] { (2m, 10m), (5m, 16m) }, (await reports.GetCostLayersAsync(filter, warehouses)).Select(r => (r.Qty, r.UnitCost)));
            var valuation = Assert.Single(await reports.GetValuationAsync(filter, warehouses));
            // Stock value is 2 × 10 + 5 × 16 = 100.
            Assert.Equal((7m, 100m), (valuation.OnHandQty, valuation.StockValue));
            Assert.Equal(3m, Assert.Single(await reports.GetReorderAsync(filter, warehouses)).Shortfall);
            // QtyByWarehouse is keyed by warehouse id.
            Assert.Equal(7m, Assert.Single((await reports.GetStockByWarehouseAsync(filter, warehouses)).Rows).QtyByWarehouse[1]);
            var gl = Assert.Single(await reports.GetStockVsGlAsync(filter, warehouses));
            Assert.Equal((100m, 100m), (gl.StockValue, gl.GlBalance));

            // The older stock summary report must agree on quantity and value.
            Assert.Equal((7m, 100m), (await new StockReportRepository(ctx).GetStockSummaryAsync(item.ItemId, 1, null)).Select(r => (r.OnHandQty, r.StockValue)).Single());
            // as of the day before the sale the first layer was whole
            filter.AsOfDate = DateTime.Today.AddDays(-1);
            // 10 × 10 + 5 × 16 = 180.
            Assert.Equal(180m, Assert.Single(await reports.GetValuationAsync(filter, warehouses)).StockValue);
        }
    }
}
