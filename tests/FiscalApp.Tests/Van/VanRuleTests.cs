/*
 * Checks van rules through the van repositories against a test company. The day-rule test shares
 * the van collection's company. It opens the driver's day and expects a second open to fail, then
 * closes the day. It then expects a posted sale to fail, while a draft saves with no day session
 * and leaves stock untouched. Back as the fixture's user, it expects a reopen with a blank reason
 * to be refused. The limit test fills its own company's two active van slots and expects a third
 * active van to be refused, whether added or reactivated.
 */
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Lib.Repositories.VanRepos;
using FiscalApp.Models;
using FiscalApp.Models.VanSaleModels;
using FiscalApp.Tests.MasterData;
using FiscalApp.Tests.Stock;
using Xunit;
using VanModel = FiscalApp.Models.VanSaleModels.Van;

namespace FiscalApp.Tests.Van
{
    [Collection("van")]
    public class VanDayRuleTests
    {
        private readonly TenantFixture _t;
        public VanDayRuleTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task A_posted_van_sale_needs_the_day_open_while_a_second_open_day_and_a_reopen_without_a_reason_are_refused()
        {
            var ctx = _t.SignIn();
            var crew = await VanSetup.CrewAsync(ctx);
            var item = await StockSetup.NewItemAsync(ctx, "VR");
            await MasterSetup.StockInAsync(ctx, item, 1, crew.WarehouseId, 10, 12.5m);
            var customerId = await StockSetup.NewClientAsync(ctx, 'C', "Van rule customer");
            var sessions = VanSetup.Sessions(ctx);
            var vanSales = VanSetup.Sales(ctx);

            var day = await VanSetup.OpenDayAsync(ctx, crew);

            // OpenDayAsync set the driver as the request's user only on its own flow, so the
            // driver is signed in again here before acting as him.
            crew.SignIn();
            var twice = await Assert.ThrowsAsync<InvalidOperationException>(() => sessions.OpenSessionAsync(crew.VanId, null, crew.DriverId));
            Assert.Contains("already has an open day session", twice.Message);
            Assert.True(await sessions.CloseSessionAsync(day.Id, null, 0, null, crew.DriverId));

            var closed = await Assert.ThrowsAsync<InvalidOperationException>(() => vanSales.SaveVanSaleAsync(VanSetup.Sale(crew, customerId, item, 1, 20, cash: false), false, false, crew.DriverId));
            Assert.Contains("day session is not open", closed.Message);
            // With the second argument true, the same sale is kept as a draft, which the closed
            // day does not block.
            var draftId = await vanSales.SaveVanSaleAsync(VanSetup.Sale(crew, customerId, item, 1, 20, cash: false), true, false, crew.DriverId);
            var draft = (await vanSales.GetInvoicesByVanIdAsync(crew.VanId)).Single(i => i.Id == draftId);
            Assert.Equal((InvoiceStatus.Draft, (int?)null), (draft.Status, draft.VanDaySessionId));
            // The warehouse still holds the 10 stocked in above, because the draft of 1 unit moved
            // no stock.
            Assert.Equal(10m, (await vanSales.GetStockInHandAsync(crew.WarehouseId)).Single(s => s.ItemId == item.ItemId).OnHand);

            // Back to the fixture's user, whose id asks for the reopen; a whitespace-only reason
            // is refused.
            _t.SignIn();
            await Assert.ThrowsAsync<InvalidOperationException>(() => sessions.ReopenSessionAsync(day.Id, " ", _t.Login.TenantAppUserId));
        }
    }

    // Its own company: the plan's two van slots are filled here.
    public class VanLimitTests : IClassFixture<TenantFixture>
    {
        private readonly TenantFixture _t;
        public VanLimitTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task One_active_van_more_than_the_plan_allows_is_refused_until_another_is_taken_off_the_road()
        {
            var ctx = _t.SignIn();
            var vans = new VanRepository(ctx);
            VanModel NewVan(int n, int warehouseId) => new()
            {
                VanCode = "LIM-" + n, VanName = "Limit van " + n, WarehouseId = warehouseId, BranchId = 1, IsActive = true, UserIdAdd = _t.Login.TenantAppUserId
            };
            for (var n = 1; n <= 2; n++)
                Assert.True(await vans.AddAsync(NewVan(n, await VanSetup.WarehouseAsync(ctx, "WH-LIM" + n, "Limit van stock " + n))));
            var third = NewVan(3, await VanSetup.WarehouseAsync(ctx, "WH-LIM3", "Limit van stock 3"));

            var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => vans.AddAsync(third));
            Assert.Contains("allows 2 active van(s)", refused.Message);

            // Reloaded so the update carries the van's stored id.
            var first = (await vans.GetAllAsync()).Single(v => v.VanCode == "LIM-1");
            first.IsActive = false;
            Assert.True(await vans.UpdateAsync(first));
            Assert.True(await vans.AddAsync(third));
            // LIM-2 and LIM-3 now fill both slots, so making LIM-1 active again would be a third
            // active van and the update is refused.
            first.IsActive = true;
            await Assert.ThrowsAsync<InvalidOperationException>(() => vans.UpdateAsync(first));
        }
    }
}
