using System.Collections.Concurrent;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.InventoryRepo;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Lib.Repositories.TransactionRep;
using FiscalApp.Lib.Services;
using FiscalApp.Models;
using FiscalApp.Models.CommonModels;
using FiscalApp.Models.InventoryModels;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.NonDBModels;
using FiscalApp.Models.TransModels.SalesModels;
using Microsoft.AspNetCore.DataProtection;
using Xunit;

namespace FiscalApp.Tests.Stock
{
    // Master data the stock, sales and finance tests share, made through the library's repositories: an item
    // category, a city for clients and a customer (once per run), and clients and stocked items on the seeded chart and taxes.
    public static class StockSetup
    {
        // accounts and templates of the seeded UAE chart (see Database.StandardChart and the tax seeds)
        public const int Cash = 21, Inventory = 29, Receivable = 27, OutputVat = 57, SalesGoods = 66, Cogs = 77, OpeningEquity = 64;
        /// <summary>
        /// These are ids of seeded rows. NewItemAsync uses Pieces as the base unit and Vat5 as both
        /// default taxes.
        /// </summary>
        public const int Vat5 = 1, Pieces = 1;

        // The ids made once, per company database (classes with a company of their own run in parallel).
        private static readonly ConcurrentDictionary<string, int> _categoryIds = new(), _cityIds = new(), _customerIds = new();

        /// <summary>
        /// The category is made once per company database and then read back by name. Single throws
        /// if the name appears twice, so the name must stay unique there.
        /// </summary>
        public static async Task<int> CategoryAsync(TenantContext ctx)
        {
            // The check and the add are not one step. Two callers on the same database at once
            // could both add, which is why tests on one company share a collection.
            if (!_categoryIds.TryGetValue(ctx.ConnectionString, out var categoryId))
            {
                var categories = new ItemCategoryRepository(ctx);
                await categories.AddAsync(new ItemCategory { Name = "Stock tests", Description = "" });
                _categoryIds[ctx.ConnectionString] = categoryId = (await categories.GetAllAsync()).Single(c => c.Name == "Stock tests").Id;
            }
            return categoryId;
        }

        /// <summary>
        /// The region and city are made once per company database. Each is found again by its name,
        /// so those names must stay unique.
        /// </summary>
        public static async Task<int> CityAsync(TenantContext ctx)
        {
            if (!_cityIds.TryGetValue(ctx.ConnectionString, out var cityId))
            {
                var regions = new RegionRepository(ctx);
                await regions.AddAsync(new Region { CountryId = 784, Name = "Stock tests region" });
                var regionId = (await regions.GetAllAsync()).Single(r => r.Name == "Stock tests region").Id;
                var cities = new CityRepository(ctx);
                await cities.AddAsync(new City { RegionId = regionId, Name = "Stock tests city" });
                _cityIds[ctx.ConnectionString] = cityId = (await cities.GetAllAsync()).Single(c => c.Name == "Stock tests city").Id;
            }
            return cityId;
        }

        /// <summary>
        /// Random suffixes make every call a new item, so tests on one company never share stock.
        /// The optional configure step runs before the save, so whatever it changes is stored.
        /// </summary>
        public static async Task<Item> NewItemAsync(TenantContext ctx, string code, int costingMethod = 0, Action<Item>? configure = null)
        {
            var items = new ItemRepository(ctx, new UnitRepository(ctx));
            var item = new Item
            {
                TypeId = ItemTypeValues.Product, ItemCode = code + "-" + Guid.NewGuid().ToString("N")[..6], ItemName = "Stock test item " + code + Guid.NewGuid().ToString("N")[..4],
                CatId = await CategoryAsync(ctx), BaseUnitId = Pieces, BaseSellPrice = 20, AccIdAsset = Inventory, AccIdIncome = SalesGoods, AccIdCogs = Cogs,
                DefSalesTaxId = Vat5, DefPurchaseTaxId = Vat5, TrackingMethod = InventoryTrackingMethod.None, CostingMethod = costingMethod,
                IsActive = 1, UserIdAdd = ctx.AuthenticatedUserId!.Value
            };
            configure?.Invoke(item);
            Assert.True(await items.AddAsync(item));
            // The item is read back after the save, so callers get what the repository stored,
            // with its ItemId set.
            return await items.GetByIdAsync(item.ItemId);
        }

        public static async Task<int> CustomerAsync(TenantContext ctx)
        {
            // The customer is made once per company database and reused by every invoice test
            // there.
            if (!_customerIds.TryGetValue(ctx.ConnectionString, out var customerId))
                _customerIds[ctx.ConnectionString] = customerId = await NewClientAsync(ctx, 'C', "Stock tests customer");
            return customerId;
        }

        // A customer ('C') or vendor ('V') in the base currency, allowed cash and credit invoices.
        public static async Task<int> NewClientAsync(TenantContext ctx, char typeCode, string name)
        {
            var client = new Client
            {
                TypeCode = typeCode, ClientTypeId = 1, ClientName = name, CountryId = 784, CityId = await CityAsync(ctx), CurrencyId = 5,
                AllowCashInvoice = true, AllowCreditInvoice = true, IsActive = true, UserIdAdd = ctx.AuthenticatedUserId!.Value
            };
            Assert.True(await new ClientRepository(ctx).AddAsync(client));
            // AddAsync must fill client.Id, because that is the id returned.
            return client.Id;
        }

        // Stock in at a cost through an inventory adjustment (the new on-hand quantity and the rate of what it adds), today unless dated;
        // a batch-tracked item names the batches of what it adds.
        public static async Task<InventoryAdjustmentMaster> ReceiveAsync(TenantContext ctx, Item item, decimal newQty, decimal rate, DateTime? date = null,
            List<BatchAllocation>? batches = null)
        {
            var units = new UnitRepository(ctx);
            // NewQty is the on-hand quantity after the adjustment, not the amount added. Receiving
            // 10 on an empty item adds 10, and calling again with 10 adds nothing.
            var adj = new InventoryAdjustmentMaster
            {
                VchDateTime = date ?? DateTime.Today, BranchId = 1, WarehouseId = 1, Reason = InventoryAdjustmentReason.TakingStock,
                Status = InventoryAdjustmentStatus.Posted, Note = "Stock tests", UserIdAdd = ctx.AuthenticatedUserId!.Value,
                Details = new List<InventoryAdjustmentDetail>
                {
                    new() { ItemId = item.ItemId, ItemName = item.ItemName, UnitId = item.BaseUnitId, NewQty = newQty, Rate = rate, TrackingMethod = item.TrackingMethod, BatchAllocations = batches ?? new() }
                }
            };
            Assert.True(await new InventoryAdjustmentRepository(ctx, new ItemRepository(ctx, units), units).AddAsync(adj));
            return adj;
        }

        // The invoice repository as a host builds it, with e-invoicing off (regime None).
        public static InvoiceRepository Invoices(TenantContext ctx)
        {
            var units = new UnitRepository(ctx);
            var records = new EInvoiceRecordRepository(ctx);
            // With no e-invoice providers nothing is sent out. The ephemeral protector keeps its
            // keys only in memory for this run.
            var dispatch = new EInvoiceDispatchService(Array.Empty<IEInvoiceProvider>(), new PreferenceRepository(ctx), new TenantCompanyRepository(ctx),
                new EmailCredentialProtector(new EphemeralDataProtectionProvider()), records, ctx);
            return new InvoiceRepository(ctx, new ItemRepository(ctx, units), units, dispatch, records, new UserBranchAccessRepository(ctx));
        }

        // A credit invoice of one line at VAT 5%, from the first warehouse.
        public static InvoiceMaster NewInvoice(TenantContext ctx, int customerId, Item item, decimal qty, decimal rate) => new()
        {
            VchTypeId = 12, VchDateTime = DateTime.Today, BranchId = 1, WarehouseId = 1, CustomerId = customerId, InvoiceMode = InvoiceMode.Credit, PayTermId = 3,
            CurrencyId = 5, ExchangeRate = 1, Status = InvoiceStatus.Open, UserIdAdd = ctx.AuthenticatedUserId!.Value,
            Details = new List<InvoiceDetail> { new() { ItemId = item.ItemId, UnitId = item.BaseUnitId, TaxId = Vat5, Qty = qty, Rate = rate } }
        };
    }
}
