using System.Collections.Concurrent;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Lib.Repositories.VanRepos;
using FiscalApp.Models;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.NonDBModels;
using FiscalApp.Models.TransModels.SalesModels;
using FiscalApp.Models.UserModels;
using FiscalApp.Models.VanSaleModels;
using FiscalApp.Tests.Sales;
using FiscalApp.Tests.Stock;
using Xunit;
using VanModel = FiscalApp.Models.VanSaleModels.Van;

namespace FiscalApp.Tests.Van
{
    // The van tests share one company of their own: its two van slots, drivers and day sessions touch nobody else.
    [CollectionDefinition("van")]
    public sealed class VanCollection : ICollectionFixture<TenantFixture> { }

    // A van on the road as the back office sets it up: a driver whose role sells, collects, adds customers and opens
    // and closes the day, a warehouse holding the van's stock, and the van itself; the driver reaches every branch.
    public static class VanSetup
    {
        /// <summary>
        /// Sale uses this pay mode for cash; a credit sale has no pay mode and takes a pay term
        /// instead.
        /// </summary>
        public const int CashPayMode = 1;

        /// <summary>
        /// One crew per company, keyed by its connection string, so all tests in that company share
        /// it.
        /// </summary>
        private static readonly ConcurrentDictionary<string, VanCrew> _crews = new();

        private static readonly AppActivity[] DriverRights =
        {
            AppActivity.Sales, AppActivity.Invoice, AppActivity.InvoiceReceipt, AppActivity.Customer, AppActivity.TblVanDaySession, AppActivity.TblVanDayClose
        };

        public static VanDaySessionRepository Sessions(TenantContext ctx) => new(ctx);

        public static VanSaleRepository Sales(TenantContext ctx) =>
            new(ctx, StockSetup.Invoices(ctx), SalesSetup.Payments(ctx), Sessions(ctx), new PreferenceRepository(ctx));

        // Once per company: the driver, his role and the van (VAN-1) with its warehouse.
        public static async Task<VanCrew> CrewAsync(TenantContext ctx)
        {
            // Running the setup again in the same company would add a second role and a second
            // VAN-1, and the Single lookups below would throw.
            if (_crews.TryGetValue(ctx.ConnectionString, out var crew)) return crew;
            var roles = new RoleRepository(ctx);
            await roles.AddAsync(new Role
            {
                RoleName = "Van driver", Description = "Van driver",
                Rights = DriverRights.Select(a => new RoleRight { Activity = a, ViewRight = true, CreateRight = true }).ToList()
            });
            // The role is found again by name and the van by code, so both must stay unique in the
            // company.
            var driverId = await UserAsync(ctx, "Van driver", "driver@gulftrading.test", (await roles.GetAllAsync()).Single(r => r.RoleName == "Van driver").Id);
            var warehouseId = await WarehouseAsync(ctx, "WH-VAN1", "Van 1 stock");
            var vans = new VanRepository(ctx);
            Assert.True(await vans.AddAsync(new VanModel
            {
                VanCode = "VAN-1", VanName = "Van 1", VehiclePlateNo = "DXB 12345", DriverUserId = driverId, WarehouseId = warehouseId, BranchId = 1,
                IsActive = true, UserIdAdd = ctx.AuthenticatedUserId!.Value
            }));
            return _crews[ctx.ConnectionString] = new VanCrew((await vans.GetAllAsync()).Single(v => v.VanCode == "VAN-1").Id, warehouseId, driverId);
        }

        // A user of the role who reaches every branch and warehouse.
        public static async Task<int> UserAsync(TenantContext ctx, string name, string email, int roleId)
        {
            var users = new AppUserRepository(ctx);
            await users.AddAsync(new AppUser { Name = name, Email = email, Password = "Crew#2026pass", RoleId = roleId, IsActive = true });
            // Read back by email right after the add, so the email must be unique in the company.
            var userId = (await users.GetByEmailForAuthAsync(email))!.Id;
            // All-branch access with empty grant lists: no single branch or warehouse has to be
            // listed.
            await new UserBranchAccessRepository(ctx).SaveUserAccessConfigAsync(new UserBranchAccessConfig
            {
                UserId = userId, HasAllBranchAccess = true, BranchGrants = new List<UserBranchAccessRow>(), WarehouseGrants = new List<UserWarehouseAccessRow>()
            });
            return userId;
        }

        public static async Task<int> WarehouseAsync(TenantContext ctx, string code, string name)
        {
            var warehouses = new WarehouseRepository(ctx);
            // The code must be unique in the company or the Single lookup throws, so each van
            // warehouse gets its own code.
            Assert.True(await warehouses.AddAsync(new Warehouse { BranchId = 1, Code = code, Name = name }));
            return (await warehouses.GetAllAsync()).Single(w => w.Code == code).Id;
        }

        // The driver's day: a day an earlier test left open is closed first, then the driver opens a new one
        // (on this call's flow only: the caller signs the driver in with VanCrew.SignIn).
        public static async Task<VanDaySession> OpenDayAsync(TenantContext ctx, VanCrew crew, GpsLocation? at = null)
        {
            var sessions = Sessions(ctx);
            // The back-office user closes it before the driver takes over; with a day still open,
            // the open below would be refused.
            if (await sessions.GetActiveSessionAsync(crew.VanId) is { } left)
                await sessions.CloseSessionAsync(left.Id, null, 0, "Left open", ctx.AuthenticatedUserId!.Value);
            // Opening records the driver as the request's user. This does not reach the caller's
            // flow.
            RequestIdentity.AuthenticatedUserId = crew.DriverId;
            return await sessions.OpenSessionAsync(crew.VanId, at, crew.DriverId);
        }

        // A sale from the van's warehouse of one line at VAT 5%: cash (the cash payment mode) or on credit.
        public static InvoiceMaster Sale(VanCrew crew, int customerId, Item item, decimal qty, decimal rate, bool cash) => new()
        {
            VchDateTime = DateTime.Today, BranchId = 1, WarehouseId = crew.WarehouseId, VanId = crew.VanId, CustomerId = customerId,
            PayModeId = cash ? CashPayMode : null, PayTermId = cash ? null : 3, CurrencyId = 5, ExchangeRate = 1,
            Details = new List<InvoiceDetail> { new() { ItemId = item.ItemId, UnitId = item.BaseUnitId, TaxId = StockSetup.Vat5, Qty = qty, Rate = rate } }
        };
    }

    /// <summary>
    /// The ids of a company's van, its warehouse and its driver, as CrewAsync caches them.
    /// </summary>
    public sealed record VanCrew(int VanId, int WarehouseId, int DriverId)
    {
        // What a host does once the driver's app signed in: the driver is the request's user (on the caller's flow).
        public void SignIn() => RequestIdentity.AuthenticatedUserId = DriverId;
    }
}
