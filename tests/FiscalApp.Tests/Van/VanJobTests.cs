/*
 * Runs van sales as the back office and the driver's app do, sharing the fixture given to the
 * "van" collection. Tests switch the ambient identity between the owner (_t.SignIn) and the driver
 * (crew.SignIn), because opening, selling, collecting and pinging are done as the driver, and
 * reopening and cancelling as the owner. VanSetup provides the crew and its van, warehouse and
 * driver, and StockSetup and MasterSetup provide items, stock and customers. Figures are checked
 * against the sessions' daily report, the posted journals and the tracking queries.
 */
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Lib.Repositories.VanRepos;
using FiscalApp.Models;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.TransModels.SalesModels;
using FiscalApp.Models.VanSaleModels;
using FiscalApp.Tests.MasterData;
using FiscalApp.Tests.Sales;
using FiscalApp.Tests.Stock;
using Xunit;
using VanModel = FiscalApp.Models.VanSaleModels.Van;

namespace FiscalApp.Tests.Van
{
    // Van sales as the back office and the driver's app run them: the van and its route, the driver's day,
    // selling from the van's stock and collecting, and the van's GPS track.
    [Collection("van")]
    public class VanJobTests
    {
        private readonly TenantFixture _t;
        public VanJobTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task A_route_lists_its_customers_in_visit_order_and_a_van_gets_a_driver_a_route_and_a_warehouse_of_its_own()
        {
            var ctx = _t.SignIn();
            var owner = _t.Login.TenantAppUserId;
            var routes = new RouteRepository(ctx);
            // BranchId 1 is the setup's branch, which the van listing below names "Dubai Branch".
            Assert.True(await routes.AddAsync(new Route { RouteCode = "R-DEIRA", RouteName = "Deira", BranchId = 1, IsActive = true, UserIdAdd = owner }));
            var routeId = (await routes.GetAllAsync()).Single(r => r.RouteCode == "R-DEIRA").Id;
            var (a, b, c) = (await StockSetup.NewClientAsync(ctx, 'C', "Deira grocery"), await StockSetup.NewClientAsync(ctx, 'C', "Deira bakery"),
                await StockSetup.NewClientAsync(ctx, 'C', "Deira pharmacy"));

            // Visit order follows the order customers are added: the batch gets 1 and 2, and the
            // single add gets 3.
            Assert.True(await routes.AddCustomersBatchAsync(routeId, new List<int> { a, b }, owner));
            Assert.True(await routes.AddCustomerAsync(routeId, c, owner));
            // A customer already on the route cannot be added a second time.
            await Assert.ThrowsAsync<InvalidOperationException>(() => routes.AddCustomerAsync(routeId, a, owner));
            Assert.Equal(new[] { (a, 1), (b, 2), (c, 3) }, (await routes.GetCustomersAsync(routeId)).Select(x => (x.CustomerId, x.VisitOrder)));
            Assert.True(await routes.RemoveCustomerAsync(routeId, b, owner));
            // A removed customer shows up again among the route's available customers, and the
            // route's count drops to 2.
            Assert.Contains(b, (await routes.GetAvailableCustomersAsync(routeId, "Deira")).Select(x => x.Id));
            Assert.Equal(2, (await routes.GetAllAsync()).Single(r => r.Id == routeId).CustomerCount);

            var driverRole = (await new AppUserRepository(ctx).GetByIdAsync(owner))!.RoleId;
            // The driver is a tenant user given the owner's role.
            var driver = await VanSetup.UserAsync(ctx, "Deira driver", "deira.driver@gulftrading.test", driverRole);
            // The van's stock lives in a warehouse of its own.
            var warehouseId = await VanSetup.WarehouseAsync(ctx, "WH-VAN2", "Van 2 stock");
            var vans = new VanRepository(ctx);
            Assert.True(await vans.AddAsync(new VanModel
            {
                VanCode = "VAN-2", VanName = "Van 2", VehiclePlateNo = "DXB 67890", DriverUserId = driver, WarehouseId = warehouseId, RouteId = routeId,
                BranchId = 1, IsActive = true, UserIdAdd = owner
            }));

            var van = (await vans.GetAllAsync()).Single(v => v.VanCode == "VAN-2");
            // The listing joins the driver, warehouse, route and branch names.
            Assert.Equal(("Deira driver", "Van 2 stock", "Deira", "Dubai Branch"), (van.DriverName, van.WarehouseName, van.RouteName, van.BranchName));
            Assert.Equal(van.Id, (await vans.GetByDriverUserIdAsync(driver))!.Id);
            // A second van, even an inactive one, cannot take a warehouse already tied to a van.
            var taken = await Assert.ThrowsAsync<InvalidOperationException>(() => vans.AddAsync(new VanModel
            {
                VanCode = "VAN-3", VanName = "Van 3", WarehouseId = warehouseId, BranchId = 1, IsActive = false, UserIdAdd = owner
            }));
            Assert.Contains("already assigned", taken.Message);
        }

        [Fact]
        public async Task A_van_day_opens_where_the_driver_stands_closes_against_its_cash_sales_and_reopens_for_a_reason()
        {
            var ctx = _t.SignIn();
            // The crew's van appears in the report below as "Van 1 (VAN-1)".
            var crew = await VanSetup.CrewAsync(ctx);
            var item = await StockSetup.NewItemAsync(ctx, "VANDAY");
            // Ten units at 12.5 go into the van's warehouse, so the sale has stock to issue.
            await MasterSetup.StockInAsync(ctx, item, 1, crew.WarehouseId, 10, 12.5m);
            var customerId = await StockSetup.NewClientAsync(ctx, 'C', "Van cash customer");
            var sessions = VanSetup.Sessions(ctx);

            // The day opens at the driver's GPS fix, which it keeps as OpenLat and OpenLng.
            var day = await VanSetup.OpenDayAsync(ctx, crew, new GpsLocation { Lat = 25.2048m, Lng = 55.2708m, Accuracy = 12 });

            crew.SignIn();
            // Status 1 is an open day.
            Assert.Equal((1, 25.2048m, 55.2708m, crew.DriverId), (day.Status, day.OpenLat, day.OpenLng, day.OpenedByUserId));
            // Two units at 20 in cash give 40 net and 2 tax, so 42 is expected in the van.
            var saleId = await VanSetup.Sales(ctx).SaveVanSaleAsync(VanSetup.Sale(crew, customerId, item, 2, 20, cash: true), false, true, crew.DriverId);
            Assert.True(await sessions.CloseSessionAsync(day.Id, new GpsLocation { Lat = 25.2m, Lng = 55.3m, Accuracy = 8 }, 40, "Short by 2", crew.DriverId));

            var report = (await sessions.GetDailyReportAsync(day.Id))!;
            // Status 2 is closed, and the variance is collected minus expected: 40 − 42 = −2.
            Assert.Equal((2, 42m, 40m, -2m), (report.Session.Status, report.Session.CashExpected, report.Session.CashCollected, report.Session.CashVariance));
            Assert.Equal((1, 42m, 42m, 0m, 2m), (report.SalesCount, report.TotalSales, report.CashSales, report.CreditSales, report.TotalTax));
            Assert.Contains("Van 1 (VAN-1)", VanDailyReportHtmlBuilder.Build(report));
            _t.SignIn();
            // Signed in again, the owner cannot cancel an invoice that belongs to a closed van
            // day.
            var closed = await Assert.ThrowsAnyAsync<Exception>(() => StockSetup.Invoices(ctx).CancelAsync(saleId, "Wrong customer", _t.Login.TenantAppUserId));
            Assert.Contains("closed van day", closed.Message);

            // Reopening keeps the same day id, raises ReopenCount to 1 and stores the reason.
            Assert.True(await sessions.ReopenSessionAsync(day.Id, "Cash found in the van", _t.Login.TenantAppUserId));
            var reopened = (await sessions.GetActiveSessionAsync(crew.VanId))!;
            Assert.Equal((day.Id, 1, "Cash found in the van"), (reopened.Id, reopened.ReopenCount, reopened.LastReopenReason));
            crew.SignIn();
            // Closing again with 42 counted brings the variance to 0.
            Assert.True(await sessions.CloseSessionAsync(day.Id, null, 42, null, crew.DriverId));
            Assert.Equal(0m, (await sessions.GetByVanIdAsync(crew.VanId)).Single(s => s.Id == day.Id).CashVariance);
        }

        [Fact]
        public async Task A_van_sale_issues_stock_from_the_van_and_posts_the_invoice_and_the_drivers_collection_settles_it()
        {
            var ctx = _t.SignIn();
            var crew = await VanSetup.CrewAsync(ctx);
            var item = await StockSetup.NewItemAsync(ctx, "VANSALE");
            await MasterSetup.StockInAsync(ctx, item, 1, crew.WarehouseId, 10, 12.5m);
            // The preference names the undeposited funds account, where the driver's cash receipt
            // is posted.
            var undeposited = (await new PreferenceRepository(ctx).GetAsync()).AccIdUndepositedFunds!.Value;
            var day = await VanSetup.OpenDayAsync(ctx, crew);
            crew.SignIn();
            var vanSales = VanSetup.Sales(ctx);
            // The driver adds the customer from the van, with its GPS location.
            var customerId = await new ClientRepository(ctx).AddFromVanAsync(new AddClientFromVanRequest
            {
                ClientName = "Al Ras grocery", PhoneNo = "+971 50 123 4567", BillAddress = "Al Ras, Deira", LocationLat = 25.2686m, LocationLng = 55.2962m,
                LocationAccuracy = 10, UserIdAdd = crew.DriverId
            });

            // Three units at 20 are sold on credit.
            var invoiceId = await vanSales.SaveVanSaleAsync(VanSetup.Sale(crew, customerId, item, 3, 20, cash: false), false, false, crew.DriverId);

            // Ten units in and three out leave 7 on hand.
            Assert.Equal(7m, (await vanSales.GetStockInHandAsync(crew.WarehouseId)).Single(s => s.ItemId == item.ItemId).OnHand);
            var je = await SalesSetup.JournalAsync(ctx, "Invoice", invoiceId);
            // The receivable is 63 = 60 + 3 tax and COGS is 37.5 = 3 × 12.5, with credits shown as
            // negative amounts.
            Assert.Equal((63m, -60m, -3m, 37.5m, -37.5m), (je[StockSetup.Receivable], je[StockSetup.SalesGoods], je[StockSetup.OutputVat], je[StockSetup.Cogs], je[StockSetup.Inventory]));

            // The receipt allocates the full 63 to the invoice, so it becomes Paid.
            var receiptId = await vanSales.SaveReceiptAsync(new VanReceiptRequest
            {
                BranchId = 1, CustomerId = customerId, PayModeId = VanSetup.CashPayMode, UserId = crew.DriverId, VanId = crew.VanId,
                Allocations = { new VanReceiptAllocation { Id = invoiceId, SourceType = "Invoice", PayAmount = 63 } }
            });

            Assert.Equal(PaymentStatus.Paid, await SalesSetup.PaymentStatusAsync(ctx, invoiceId));
            var rje = await SalesSetup.JournalAsync(ctx, "CustomerPayment", receiptId);
            // The cash receipt debits undeposited funds and clears the receivable.
            Assert.Equal((63m, -63m), (rje[undeposited], rje[StockSetup.Receivable]));
            Assert.Contains(invoiceId, (await vanSales.GetInvoicesByVanIdAsync(crew.VanId)).Select(i => i.Id));
            Assert.Contains(receiptId, (await vanSales.GetReceiptsByVanIdAsync(crew.VanId)).Select(r => r.Id));
            var report = (await VanSetup.Sessions(ctx).GetDailyReportAsync(day.Id))!;
            // The report counts both the credit sale and the collection under the driver's day.
            Assert.Equal((1, 63m, 1, 63m), (report.SalesCount, report.CreditSales, report.PaymentsCount, report.TotalPaymentsCollected));
        }

        [Fact]
        public async Task The_drivers_phone_files_gps_points_under_the_open_day_and_the_supervisor_sees_the_van_moving_its_track_and_its_stops()
        {
            var ctx = _t.SignIn();
            var crew = await VanSetup.CrewAsync(ctx);
            var tracking = new VanTrackingRepository(ctx);
            Assert.False((await tracking.SavePointsAsync(new VanLocationPingRequest { Points = { Point(0, 25.2, 55.3) } })).SessionOpen);   // the owner drives no van
            var day = await VanSetup.OpenDayAsync(ctx, crew);
            crew.SignIn();

            // Offsets are in minutes from now, and the day opens just before this call, so the −30
            // point falls before the day.
            var status = await tracking.SavePointsAsync(new VanLocationPingRequest
            {
                Points =
                {
                    Point(-4, 25.2000, 55.3000), Point(-2, 25.20005, 55.30005), Point(2, 25.2001, 55.3000),
                    Point(2.5, 26.0, 56.0), Point(3, 25.2100, 55.3000, speed: 12),
                    Point(-1, 0, 0), Point(-1, 95, 55.3), Point(-30, 25.2, 55.3)                      // no fix, off the globe, before the day
                }
            });

            // Five points are accepted: the first five, including the jump, while the last three
            // are refused.
            Assert.Equal((crew.VanId, day.Id, true, 5), (status.VanId, status.SessionId, status.SessionOpen, status.Accepted));
            var van = (await tracking.GetVansAsync(null, new List<int> { 1 })).Single(v => v.VanId == crew.VanId);
            // The latest accepted point, at 25.21 and speed 12, sets the position and the Moving
            // status.
            Assert.Equal(("Moving", day.Id, 25.21, 55.3), (van.Status, van.SessionId, van.Lat, van.Lng));
            var track = await tracking.GetTrackAsync(crew.VanId, null, new List<int> { 1 });
            Assert.Equal(4, track.Points.Count);                                                     // the jump to 26,56 is dropped
            // From −4 to +2 minutes the van stays within about 11 m, so this counts as one stop of
            // 6 minutes.
            Assert.Equal(6, Assert.Single(track.Stops).Minutes);
            // From 25.2001 to 25.21 is 0.0099 degrees of latitude, about 1.1 km; the stop's few
            // metres barely add to it.
            Assert.Equal(1.1, track.DistanceKm);

            // Closing the day changes the van's tracking status to DayClosed.
            await VanSetup.Sessions(ctx).CloseSessionAsync(day.Id, null, 0, null, crew.DriverId);
            Assert.Equal("DayClosed", (await tracking.GetVansAsync(null, new List<int> { 1 })).Single(v => v.VanId == crew.VanId).Status);
        }

        /// <summary>
        /// Times are relative to now, so positive offsets fall a few minutes in the future.
        /// </summary>
        private static VanLocationPoint Point(double minutes, double lat, double lng, double? speed = null) => new()
        {
            RecordedAtMs = DateTimeOffset.UtcNow.AddMinutes(minutes).ToUnixTimeMilliseconds(), Lat = lat, Lng = lng, Accuracy = 8, Speed = speed
        };
    }
}
