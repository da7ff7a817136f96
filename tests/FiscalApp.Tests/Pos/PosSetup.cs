using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Lib.Repositories.PosRepo;
using FiscalApp.Lib.Repositories.TransactionRep;
using FiscalApp.Lib.Services;
using FiscalApp.Models;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.PosModels;
using FiscalApp.Models.UserModels;
using FiscalApp.Tests.Stock;
using Microsoft.AspNetCore.DataProtection;
using Xunit;

namespace FiscalApp.Tests.Pos
{
    // The POS tests share one company of their own: its POS staff, settings and PIN locks touch nobody else.
    [CollectionDefinition("pos")]
    public sealed class PosCollection : ICollectionFixture<TenantFixture> { }

    // A till as the back office sets it up and a host runs it: POS settings, roles, a menu of stocked items,
    // a terminal, a cashier and a manager with PINs, a paired device and the cashier signed in by PIN.
    public static class PosSetup
    {
        // accounts of the seeded chart the tills post to
        public const int Cash = 21, Safe = 22, CardClearing = 25, CashDifference = 104, InventoryUsage = 78;
        public const string CashierPin = "4321", ManagerPin = "9876";

        private static string? _db;
        private static int _cashierRoleId, _managerRoleId;

        private static readonly AppActivity[] CashierRights =
        {
            AppActivity.PosSale, AppActivity.PosSettle, AppActivity.PosDelivery, AppActivity.ProcessReturns,
            AppActivity.VoidPosItem, AppActivity.PosApplyDiscount, AppActivity.MovePosItems
        };

        /// <summary>
        /// Builds the sale repository a host would, but with no e-invoice providers and an
        /// in-memory data protection key, so nothing leaves the process and nothing stored can be
        /// read after the run.
        /// </summary>
        public static PosSaleRepository Sales(TenantContext ctx)
        {
            var units = new UnitRepository(ctx);
            var records = new EInvoiceRecordRepository(ctx);
            var dispatch = new EInvoiceDispatchService(Array.Empty<IEInvoiceProvider>(), new PreferenceRepository(ctx), new TenantCompanyRepository(ctx),
                new EmailCredentialProtector(new EphemeralDataProtectionProvider()), records, ctx);
            return new PosSaleRepository(ctx, new ItemRepository(ctx, units), units, dispatch, records);
        }

        // The print spooler as a host builds it; nothing here renders, so no browser is started.
        public static PosPrintRepository Printing(TenantContext ctx) => new(ctx, new PdfGeneratorService(), Sales(ctx));

        // Once per company: the walk-in customer and the accounts in POS Settings, the card tender on the
        // card clearing account, and the cashier and manager roles.
        private static async Task CompanyAsync(TenantContext ctx)
        {
            // Settings and role ids are kept per connection string, so a second till on the same
            // company reuses them instead of adding the roles again. The pos collection runs its
            // tests one after another, so the static fields see no parallel callers.
            if (_db == ctx.ConnectionString) return;
            var setup = new PosSetupRepository(ctx);
            var setting = await setup.GetSettingAsync();
            // Every till sale without a customer goes to this client, so it must exist before any
            // settle.
            setting.WalkInCustomerId = await StockSetup.NewClientAsync(ctx, 'C', "Walk-in customer");
            setting.AccIdCash = Cash;
            setting.AccIdShiftTransfer = Safe;
            setting.AccIdCashDifference = CashDifference;
            // The shift test's 2 shortfall lies within this limit of 5.
            setting.VarianceApprovalLimit = 5;
            await setup.SaveSettingAsync(setting);

            // Single throws if the company's tenders hold no card tender or more than one.
            var card = (await setup.GetTendersAsync()).Single(t => t.TenderType == PosTenderType.Card);
            card.AccId = CardClearing;
            await setup.SaveTenderAsync(card);

            _cashierRoleId = await RoleAsync(ctx, "POS Cashier", CashierRights);
            // The manager has every cashier right plus PosManager, so either one can run the same
            // till calls.
            _managerRoleId = await RoleAsync(ctx, "POS Manager", CashierRights.Append(AppActivity.PosManager).ToArray());
            _db = ctx.ConnectionString;
        }

        private static async Task<int> RoleAsync(TenantContext ctx, string name, params AppActivity[] activities)
        {
            var roles = new RoleRepository(ctx);
            await roles.AddAsync(new Role
            {
                RoleName = name, Description = name,
                Rights = activities.Select(a => new RoleRight { Activity = a, ViewRight = true, CreateRight = true, PrintRight = true }).ToList()
            });
            // The id is found again by name, so a role name added twice to one company makes
            // Single throw; the guard in CompanyAsync keeps each name to one add.
            return (await roles.GetAllAsync()).Single(r => r.RoleName == name).Id;
        }

        // A stocked item the menu sells by its base unit at the given price, VAT 5%.
        public static async Task<Item> NewItemAsync(TenantContext ctx, string code, decimal price)
        {
            // Random suffixes keep codes and names unique, since every test in a collection adds
            // its items to the same company.
            var items = new ItemRepository(ctx, new UnitRepository(ctx));
            var item = new Item
            {
                TypeId = ItemTypeValues.Product, ItemCode = code + "-" + Guid.NewGuid().ToString("N")[..6], ItemName = "POS item " + code + Guid.NewGuid().ToString("N")[..4],
                CatId = await StockSetup.CategoryAsync(ctx), BaseUnitId = StockSetup.Pieces, DefUnitSale = StockSetup.Pieces, BaseSellPrice = price,
                AccIdAsset = StockSetup.Inventory, AccIdIncome = StockSetup.SalesGoods, AccIdCogs = StockSetup.Cogs,
                DefSalesTaxId = StockSetup.Vat5, DefPurchaseTaxId = StockSetup.Vat5, TrackingMethod = InventoryTrackingMethod.None,
                IsActive = 1, UserIdAdd = ctx.AuthenticatedUserId!.Value,
                Units = new List<ItemUnit> { new() { UnitId = StockSetup.Pieces, Pack = 1, BaseSellPrice = price, IsBase = true, IsDefaultSales = true, IsDefaultPurchase = true } }
            };
            // Re-read after the add so callers get the item with its stored id and units.
            Assert.True(await items.AddAsync(item));
            return await items.GetByIdAsync(item.ItemId);
        }

        // The owner builds a menu of the items, a terminal selling it in every section, a cashier and a
        // manager on it, and pairs a device; the cashier then signs in on the device by PIN.
        public static async Task<Till> NewTillAsync(TenantFixture t, params Item[] items)
        {
            var ctx = t.Tenant;
            await CompanyAsync(ctx);
            // One tag marks the menu, printer, terminal and staff of this till, so tills made by
            // other tests in the same company stay apart.
            var tag = Guid.NewGuid().ToString("N")[..6].ToUpperInvariant();
            var menuId = await new PosMenuRepository(ctx).SaveMenuAsync(new PosMenu
            {
                Name = "Menu " + tag, IsActive = true,
                Categories = { new PosMenuCategory { Name = "Shop", IsActive = true, Items = items.Select(i => new PosMenuItem { ItemId = i.ItemId, IsActive = true }).ToList() } }
            });
            // The receipt printer is where the shift test expects its print job; the address is
            // never dialled because nothing renders.
            var printerId = await Printing(ctx).SavePrinterAsync(new PosPrinter
            {
                BranchId = 1, Name = "Receipts " + tag, ConnectionType = PosPrinterConnection.Network, Address = "192.168.1.50:9100", PaperWidthMm = 80, CanOpenDrawer = true, IsActive = true
            });
            var terminals = new PosTerminalRepository(ctx);
            var terminalId = await terminals.SaveTerminalAsync(new PosTerminal
            {
                Code = "T" + tag, Name = "Till " + tag, BranchId = 1, WarehouseId = 1, AllowQs = true, QsMenuId = menuId, AllowTs = true, TsMenuId = menuId,
                AllowDelivery = true, DeliveryMenuId = menuId, DefaultMode = PosOrderMode.QuickService, CanSettle = true, AccIdCash = Cash, ReceiptPrinterId = printerId, IsActive = true
            });
            // The id returned here is used as the staff member's user id in the PIN sign-in and in
            // the staff list.
            var cashierId = await terminals.SaveStaffAsync(new PosStaff
            {
                Name = "Cashier " + tag, Pin = CashierPin, RoleId = _cashierRoleId, IsActive = true, HasAllBranchAccess = true, TerminalIds = { terminalId }
            });
            var managerId = await terminals.SaveStaffAsync(new PosStaff
            {
                Name = "Manager " + tag, Pin = ManagerPin, RoleId = _managerRoleId, IsActive = true, HasAllBranchAccess = true, TerminalIds = { terminalId }
            });
            // The owner pairs the device; its token is what every later till call and PIN sign-in
            // must present.
            var pair = await Sales(ctx).PairDeviceAsync(new PosPairRequest { TerminalId = terminalId, DeviceName = "Counter " + tag }, t.Login.TenantAppUserId);
            var login = await t.Master.AuthenticatePosUserAsync(t.CompanyId, t.SecretCode, pair.DeviceToken, new PosPinLoginRequest { UserId = cashierId, Pin = CashierPin });
            // CashierId is the user the PIN sign-in returns, not the staff id saved above.
            return new Till(t, menuId, terminalId, printerId, pair.DeviceToken, login.TenantAppUserId, managerId);
        }

        // A quick-service order of one line per (item, qty).
        public static PosOrder Order(PosOrderMode mode, params (Item Item, decimal Qty)[] lines) => new()
        {
            OrderType = mode,
            Lines = lines.Select((l, i) => new PosOrderLine
            {
                LineKey = "L" + i, LineKind = PosLineKind.Main, ItemId = l.Item.ItemId, UnitId = l.Item.BaseUnitId, Qty = l.Qty
            }).ToList()
        };

        public static async Task<(int Cash, int Card)> TendersAsync(TenantContext ctx)
        {
            var tenders = (await new PosSetupRepository(ctx).GetTendersAsync()).ToList();
            // Ids of the company's first cash and first card tenders.
            return (tenders.First(x => x.TenderType == PosTenderType.Cash).Id, tenders.First(x => x.TenderType == PosTenderType.Card).Id);
        }

        /// <summary>
        /// Tendered defaults to 0 for exact payments; only cash paid with a larger note needs it.
        /// </summary>
        public static PosPaymentInput Pay(int tenderId, decimal amount, decimal tendered = 0) => new() { TenderId = tenderId, Amount = amount, Tendered = tendered };
    }

    public sealed class Till
    {
        private readonly TenantFixture _t;
        public int MenuId { get; }
        public int TerminalId { get; }
        public int PrinterId { get; }
        public string Token { get; }
        public int CashierId { get; }
        public int ManagerId { get; }

        public Till(TenantFixture t, int menuId, int terminalId, int printerId, string token, int cashierId, int managerId)
            => (_t, MenuId, TerminalId, PrinterId, Token, CashierId, ManagerId) = (t, menuId, terminalId, printerId, token, cashierId, managerId);

        // What a host does once the PIN sign-in succeeded: the cashier is the request's user.
        public TenantContext AsCashier() => As(CashierId);

        public TenantContext As(int userId)
        {
            // Sets the request identity as well as the context, so code reading either one sees
            // this user.
            RequestIdentity.AuthenticatedUserId = userId;
            var ctx = _t.Tenant;
            // A fresh context with the fixture's connection and limits but this user; the
            // fixture's own Tenant is left unchanged.
            return new TenantContext
            {
                ConnectionString = ctx.ConnectionString, CompanyId = ctx.CompanyId, AuthenticatedUserId = userId, PosEnabled = ctx.PosEnabled,
                FixedAssetsEnabled = ctx.FixedAssetsEnabled, PayrollEnabled = ctx.PayrollEnabled, MaxBranchLimit = ctx.MaxBranchLimit,
                MaxUserLimit = ctx.MaxUserLimit, MaxVanLimit = ctx.MaxVanLimit, MaxEmployeeLimit = ctx.MaxEmployeeLimit
            };
        }
    }
}
