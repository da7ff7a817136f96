/*
 * Tests ItemRepository with multi-unit items, single-field bulk edits, paging and search, the
 * accounts each item type needs, the rule that a sub-category must belong to the item's category,
 * and deletion blocked by stock. Items are built from MasterSetup product templates and categories
 * and saved through a repository made by the Items helper. The last test adds stock through
 * MasterSetup.StockInAsync and then reads it per warehouse.
 */
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models.MasterModels;
using MySqlConnector;
using Xunit;

namespace FiscalApp.Tests.MasterData
{
    [Collection("tenant")]
    public class ItemTests
    {
        private readonly TenantFixture _t;
        public ItemTests(TenantFixture t) => _t = t;

        /// <summary>
        /// ItemRepository takes a UnitRepository, and both are built on the same tenant context.
        /// </summary>
        private static ItemRepository Items(TenantContext ctx) => new(ctx, new UnitRepository(ctx));

        [Fact]
        public async Task An_item_with_a_second_unit_is_added_edited_in_bulk_found_deactivated_and_deleted()
        {
            var ctx = _t.SignIn();
            int user = _t.Login.TenantAppUserId;
            var units = new UnitRepository(ctx);
            await units.AddAsync(new Unit { Code = "DZB", Name = "Dozen box" });
            int box = (await units.GetAllAsync()).Single(u => u.Name == "Dozen box").Id;
            int hardware = await MasterSetup.CategoryAsync(ctx, "Door hardware");
            var items = Items(ctx);

            var hinge = MasterSetup.Product(ctx, hardware, "DH-0007", "Door hinge", 4);
            // Only the 12-pack box is supplied. The repository adds the base unit itself, with
            // pack 1 and IsBase set, and sets HasMultiUnit. The box becomes the default sales
            // unit, while the default purchase unit stays Pieces.
            hinge.Units = new List<ItemUnit> { new() { UnitId = box, Pack = 12, BaseSellPrice = 45, IsDefaultSales = true } };
            Assert.True(await items.AddAsync(hinge));
            var read = (await items.GetByIdAsync(hinge.ItemId))!;
            Assert.Equal((true, box, MasterSetup.Pieces), (read.HasMultiUnit, read.DefUnitSale, read.DefUnitPurchase));
            Assert.Equal(new[] { (1m, true), (12m, false) }, read.Units.Select(u => (u.Pack, u.IsBase)).OrderBy(u => u.Item1));
            // The read also joins the income account, COGS account, sales tax and category name.
            Assert.Equal((MasterSetup.SalesGoods, MasterSetup.Cogs, MasterSetup.Vat5, "Door hardware"),
                (read.AccountIncome.Id, read.AccountCogs.Id, read.DefSalesTax.Id, read.CatName));

            read.ItemName = "Steel door hinge";
            read.UserIdModify = user;
            Assert.True(await items.UpdateAsync(read));
            // UpdateFieldAsync edits one named field from a string value. Here "BaseSellPrice"
            // changes the base unit's price to 4.5.
            Assert.True(await items.UpdateFieldAsync(new ItemFieldUpdateRequest { ItemId = hinge.ItemId, Field = "BaseSellPrice", Value = "4.5", UserId = user }));
            Assert.Equal(4.5m, (await items.GetItemUnitsAsync(hinge.ItemId)).Single(u => u.IsBase).BaseSellPrice);

            // The two-word filter matches the renamed item, so both the search and the position
            // use its new name.
            var page = await items.GetPageAsync("steel door", null, hardware, true, 0, 20);
            Assert.Equal(("Steel door hinge", 1), (Assert.Single(page.Items).ItemName, page.TotalCount));
            Assert.Equal(0, await items.GetPagePositionAsync(hinge.ItemId, "steel door", null, hardware, true));
            // The words can be in any order: "hinge steel" still finds the item.
            Assert.Equal("DH-0007", (await items.SearchAsync("hinge steel", 10)).First().ItemCode);
            // The next code continues the category's latest code: "DH-0007" gives "DH-0008".
            Assert.Equal("DH-0008", await items.GetNextItemCodeAsync(hardware));

            Assert.True(await items.ToggleStatusAsync(hinge.ItemId, false));
            // An inactive item is left out of SearchAsync, but GetPageAsync with false still
            // counts it.
            Assert.Empty(await items.SearchAsync("DH-0007", 10));
            Assert.Equal(1, (await items.GetPageAsync("DH-0007", null, null, false, 0, 20)).TotalCount);
            Assert.True(await items.DeleteAsync(hinge.ItemId));
            Assert.Null(await items.GetByIdAsync(hinge.ItemId));
        }

        [Fact]
        public async Task An_items_type_decides_the_accounts_it_needs_and_its_sub_category_belongs_to_its_category()
        {
            var ctx = _t.SignIn();
            var items = Items(ctx);
            int tools = await MasterSetup.CategoryAsync(ctx, "Tools");
            int services = await MasterSetup.CategoryAsync(ctx, "Workshop services");

            var noCogs = MasterSetup.Product(ctx, tools, "TL-1", "Hammer");
            // A product with no COGS account is refused with this exact message.
            noCogs.AccIdCogs = 0;
            Assert.Equal("Cogs account is required.", (await Assert.ThrowsAsync<InvalidOperationException>(() => items.AddAsync(noCogs))).Message);

            var repair = MasterSetup.Product(ctx, services, "SV-1", "Tool repair");
            (repair.TypeId, repair.AccIdAsset, repair.AccIdCogs, repair.DefPurchaseTaxId) = (ItemTypeValues.Service, 0, 0, 0);
            Assert.True(await items.AddAsync(repair));

            var forklift = MasterSetup.Product(ctx, tools, "FA-1", "Forklift");
            // The fixed asset type requires an asset category, and the product template does not
            // set one.
            forklift.TypeId = ItemTypeValues.FixedAsset;
            Assert.Contains("Asset category is required", (await Assert.ThrowsAsync<InvalidOperationException>(() => items.AddAsync(forklift))).Message);

            var subCategories = new ItemSubCategoryRepository(ctx);
            await subCategories.AddAsync(new ItemSubCategory { CatId = services, Name = "Repairs", IsActive = true });
            var hammer = MasterSetup.Product(ctx, tools, "TL-2", "Claw hammer");
            // The sub-category is taken from the services category but put on a tools item, so the
            // add is refused.
            hammer.SubCatId = (await subCategories.GetByCategoryAsync(services, false)).Single().Id;
            Assert.Contains("does not belong", (await Assert.ThrowsAsync<InvalidOperationException>(() => items.AddAsync(hammer))).Message);
        }

        [Fact]
        public async Task Bulk_edit_takes_only_its_listed_fields_and_a_new_category_drops_a_stale_sub_category()
        {
            var ctx = _t.SignIn();
            int user = _t.Login.TenantAppUserId;
            var items = Items(ctx);
            int garden = await MasterSetup.CategoryAsync(ctx, "Garden");
            int outdoor = await MasterSetup.CategoryAsync(ctx, "Outdoor");
            var subCategories = new ItemSubCategoryRepository(ctx);
            await subCategories.AddAsync(new ItemSubCategory { CatId = garden, Name = "Hoses", IsActive = true });
            await subCategories.AddAsync(new ItemSubCategory { CatId = outdoor, Name = "Tents", IsActive = true });
            int hoses = (await subCategories.GetByCategoryAsync(garden, false)).Single().Id, tents = (await subCategories.GetByCategoryAsync(outdoor, false)).Single().Id;
            var hose = MasterSetup.Product(ctx, garden, "GD-1", "Garden hose");
            hose.SubCatId = hoses;
            Assert.True(await items.AddAsync(hose));
            // Each call builds a one-field request for the hose, made by the signed-in user.
            ItemFieldUpdateRequest Edit(string field, string? value) => new() { ItemId = hose.ItemId, Field = field, Value = value, UserId = user };

            // The item code cannot be edited here and a negative cost is refused. The sub-category
            // check throws the base Exception type, since Assert.ThrowsAsync matches the exact
            // type.
            Assert.Contains("cannot be changed here", (await Assert.ThrowsAsync<InvalidOperationException>(() => items.UpdateFieldAsync(Edit("ItemCode", "X")))).Message);
            Assert.Contains("cannot be negative", (await Assert.ThrowsAsync<InvalidOperationException>(() => items.UpdateFieldAsync(Edit("ItemCost", "-1")))).Message);
            Assert.Contains("does not belong", (await Assert.ThrowsAsync<Exception>(() => items.UpdateFieldAsync(Edit("SubCatId", tents.ToString())))).Message);

            // The rack position is trimmed to "B-12" on save.
            Assert.True(await items.UpdateFieldAsync(Edit("RackPosition", " B-12 ")));
            // Moving the item to another category clears its sub-category, because the old one
            // belongs to Garden, as the row read below shows.
            Assert.True(await items.UpdateFieldAsync(Edit("CatId", outdoor.ToString())));
            var row = Assert.Single((await items.GetBulkEditPageAsync("Garden hose", null, outdoor, 0, 50)).Items);
            Assert.Equal(("B-12", (int?)outdoor, (int?)null), (row.RackPosition, row.CatId, row.SubCatId));
        }

        [Fact]
        public async Task An_item_in_stock_is_listed_per_warehouse_and_cannot_be_deleted()
        {
            var ctx = _t.SignIn();
            var items = Items(ctx);
            var lamp = await MasterSetup.NewProductAsync(ctx, await MasterSetup.CategoryAsync(ctx, "Lighting"), "LT-1", "Desk lamp");
            // Eight units are stocked in, and the search in warehouse 1 below finds them there.
            await MasterSetup.StockInAsync(ctx, lamp, 1, 1, 8, 12);

            Assert.Equal(8m, Assert.Single(await items.GetOnHandByWarehouseAsync(lamp.ItemId)).OnHandQty);
            Assert.Equal(8m, Assert.Single(await items.SearchWithStockAsync(1, "Desk lamp", 10)).QtyInHand);
            // Stock rows refer to the item, so the foreign key blocks the delete with MySQL error
            // 1451 and the item is still there afterwards.
            Assert.Equal(1451, (await Assert.ThrowsAnyAsync<MySqlException>(() => items.DeleteAsync(lamp.ItemId))).Number);
            Assert.NotNull(await items.GetByIdAsync(lamp.ItemId));
        }
    }
}
