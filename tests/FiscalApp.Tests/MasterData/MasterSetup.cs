using FiscalApp.Lib.Repositories.InventoryRepo;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models;
using FiscalApp.Models.InventoryModels;
using FiscalApp.Models.MasterModels;
using Xunit;

namespace FiscalApp.Tests.MasterData
{
    // Items and stock for the master-data tests, made through the repositories on the company the context names
    // (nothing cached, so isolated companies running in parallel never share an id).
    public static class MasterSetup
    {
        // accounts, tax and unit of the seeded chart (Database.StandardChart and the tax seeds)
        public const int Inventory = 29, SalesGoods = 66, Cogs = 77, Vat5 = 1, Pieces = 1;

        /// <summary>
        /// Returns the id of the category with this name, adding it first if missing. Repeat calls
        /// with one name therefore give one id in one company.
        /// </summary>
        public static async Task<int> CategoryAsync(TenantContext ctx, string name)
        {
            var categories = new ItemCategoryRepository(ctx);
            var category = (await categories.GetAllAsync()).FirstOrDefault(c => c.Name == name);
            if (category == null)
            {
                await categories.AddAsync(new ItemCategory { Name = name });
                // Read back by name because AddAsync returns only a bool; Single fails if the name
                // is already repeated.
                category = (await categories.GetAllAsync()).Single(c => c.Name == name);
            }
            return category.Id;
        }

        // A stocked product in pieces at VAT 5%.
        public static Item Product(TenantContext ctx, int categoryId, string code, string name, decimal price = 20) => new()
        {
            TypeId = ItemTypeValues.Product, ItemCode = code, ItemName = name, CatId = categoryId, BaseUnitId = Pieces, BaseSellPrice = price,
            AccIdAsset = Inventory, AccIdIncome = SalesGoods, AccIdCogs = Cogs, DefSalesTaxId = Vat5, DefPurchaseTaxId = Vat5,
            TrackingMethod = InventoryTrackingMethod.None, IsActive = 1, UserIdAdd = ctx.AuthenticatedUserId!.Value
        };

        public static async Task<Item> NewProductAsync(TenantContext ctx, int categoryId, string code, string name, decimal price = 20)
        {
            var item = Product(ctx, categoryId, code, name, price);
            // Callers read item.ItemId afterwards, so the add must fill it.
            Assert.True(await new ItemRepository(ctx, new UnitRepository(ctx)).AddAsync(item));
            return item;
        }

        // Stock in at a cost through a posted inventory adjustment (the new on-hand quantity).
        public static async Task<InventoryAdjustmentMaster> StockInAsync(TenantContext ctx, Item item, int branchId, int warehouseId, decimal newQty, decimal rate)
        {
            var units = new UnitRepository(ctx);
            // Saved as Posted, so the on-hand quantity changes without a separate posting step.
            var adj = new InventoryAdjustmentMaster
            {
                VchDateTime = DateTime.Today, BranchId = branchId, WarehouseId = warehouseId, Reason = InventoryAdjustmentReason.TakingStock,
                Status = InventoryAdjustmentStatus.Posted, Note = "Master data tests", UserIdAdd = ctx.AuthenticatedUserId!.Value,
                Details = new List<InventoryAdjustmentDetail>
                {
                    new() { ItemId = item.ItemId, ItemName = item.ItemName, UnitId = item.BaseUnitId, NewQty = newQty, Rate = rate, TrackingMethod = item.TrackingMethod }
                }
            };
            // The adjustment repository takes its own item and unit repositories on the same
            // context.
            Assert.True(await new InventoryAdjustmentRepository(ctx, new ItemRepository(ctx, units), units).AddAsync(adj));
            return adj;
        }
    }
}
