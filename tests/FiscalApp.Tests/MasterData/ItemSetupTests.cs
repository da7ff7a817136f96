/*
 * Tests item lookup data. Units, item categories and sub-categories are created, trimmed and
 * upper-cased, edited, toggled and removed, alongside the read-only item and client types. The
 * second test checks that names and codes are unique, and that a category, sub-category or unit in
 * use can be neither deleted nor moved. The MasterSetup helpers supply account and tax ids,
 * categories and product templates.
 */
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Models.MasterModels;
using MySqlConnector;
using Xunit;

namespace FiscalApp.Tests.MasterData
{
    [Collection("tenant")]
    public class ItemSetupTests
    {
        private readonly TenantFixture _t;
        public ItemSetupTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task Units_categories_and_their_sub_categories_are_kept_beside_the_preloaded_item_and_client_types()
        {
            var ctx = _t.SignIn();
            var units = new UnitRepository(ctx);
            // Both the code and the UNECE code are trimmed and upper-cased.
            Assert.True(await units.AddAsync(new Unit { Code = " CTN ", Name = "Carton", UneceCode = " ct " }));
            var carton = (await units.GetAllAsync()).Single(u => u.Name == "Carton");
            Assert.Equal(("CTN", "CT"), (carton.Code, carton.UneceCode));
            carton.Name = "Carton box";
            Assert.True(await units.UpdateAsync(carton));
            Assert.Equal("Carton box", (await units.GetByIdAsync(carton.Id)).Name);

            var categories = new ItemCategoryRepository(ctx);
            // A category carries a default income account, sales tax and unit, and these ids are
            // read back unchanged.
            Assert.True(await categories.AddAsync(new ItemCategory { Name = "Beverages", AccIdIncome = MasterSetup.SalesGoods, DefSalesTaxId = MasterSetup.Vat5, DefUnitId = carton.Id }));
            var beverages = (await categories.GetAllAsync()).Single(c => c.Name == "Beverages");
            Assert.Equal((MasterSetup.SalesGoods, carton.Id), (beverages.AccIdIncome, beverages.DefUnitId));
            beverages.Description = "Soft drinks and juices";
            Assert.True(await categories.UpdateAsync(beverages));

            var subCategories = new ItemSubCategoryRepository(ctx);
            Assert.True(await subCategories.AddAsync(new ItemSubCategory { CatId = beverages.Id, Name = "Juices", IsActive = true }));
            // The name is trimmed on save, which is why the lookup below finds "Water".
            Assert.True(await subCategories.AddAsync(new ItemSubCategory { CatId = beverages.Id, Name = " Water ", IsActive = true }));
            // With true, only active sub-categories are returned. After Water is switched off,
            // only Juices is left, while false still returns both.
            var water = (await subCategories.GetByCategoryAsync(beverages.Id, true)).Single(s => s.Name == "Water");
            Assert.True(await subCategories.ToggleStatusAsync(water.Id, false));
            Assert.Equal(new[] { "Juices" }, (await subCategories.GetByCategoryAsync(beverages.Id, true)).Select(s => s.Name));
            Assert.Equal(2, (await subCategories.GetByCategoryAsync(beverages.Id, false)).Count());

            // There are six item types and only the 'C' and 'V' client type codes. Item types
            // cannot be deleted and throw NotSupportedException.
            Assert.Equal(6, (await new ItemTypeRepository(ctx).GetAllAsync()).Count());
            Assert.Equal(new[] { "C", "V" }, (await new ClientTypeRepository(ctx).GetAllAsync()).Select(t => t.TypeCode).Distinct().OrderBy(c => c));
            Assert.All(await new ClientTypeRepository(ctx).GetByTypeCodeAsync('V'), t => Assert.Equal("V", t.TypeCode));
            await Assert.ThrowsAsync<NotSupportedException>(() => new ItemTypeRepository(ctx).DeleteAsync(1));

            // Sub-categories are removed first, because a category that still has them cannot be
            // deleted, as the second test shows. The unit goes last, after the category that names
            // it as default.
            foreach (var sub in await subCategories.GetByCategoryAsync(beverages.Id, false))
                Assert.True(await subCategories.DeleteAsync(sub.Id));
            Assert.True(await categories.DeleteAsync(beverages.Id));
            Assert.True(await units.DeleteAsync(carton.Id));
        }

        [Fact]
        public async Task Names_are_unique_and_a_category_unit_or_sub_category_in_use_is_neither_deleted_nor_moved()
        {
            var ctx = _t.SignIn();
            var units = new UnitRepository(ctx);
            Assert.True(await units.AddAsync(new Unit { Code = "DRM", Name = "Drum" }));
            // Name and code are checked separately: a new code with an existing name is refused,
            // and so is an existing code with a new name.
            await Assert.ThrowsAsync<InvalidOperationException>(() => units.AddAsync(new Unit { Code = "DR2", Name = "Drum" }));
            await Assert.ThrowsAsync<InvalidOperationException>(() => units.AddAsync(new Unit { Code = "DRM", Name = "Barrel" }));
            var drum = (await units.GetAllAsync()).Single(u => u.Name == "Drum");

            var categories = new ItemCategoryRepository(ctx);
            int oils = await MasterSetup.CategoryAsync(ctx, "Oils");
            int paints = await MasterSetup.CategoryAsync(ctx, "Paints");
            // "Oils" was just created through MasterSetup, so adding it again must fail because
            // category names are unique.
            await Assert.ThrowsAsync<InvalidOperationException>(() => categories.AddAsync(new ItemCategory { Name = "Oils" }));
            var subCategories = new ItemSubCategoryRepository(ctx);
            Assert.True(await subCategories.AddAsync(new ItemSubCategory { CatId = oils, Name = "Industrial", IsActive = true }));
            Assert.True(await subCategories.AddAsync(new ItemSubCategory { CatId = paints, Name = "Industrial", IsActive = true }));   // another category
            await Assert.ThrowsAsync<InvalidOperationException>(() => subCategories.AddAsync(new ItemSubCategory { CatId = oils, Name = "Industrial", IsActive = true }));
            var industrial = (await subCategories.GetByCategoryAsync(oils, false)).Single();

            // Product builds an item without saving it. Its sub-category and base unit are set to
            // the ones under test so that both count as in use.
            var item = MasterSetup.Product(ctx, oils, "OIL-200", "Hydraulic oil drum");
            item.SubCatId = industrial.Id;
            item.BaseUnitId = drum.Id;
            Assert.True(await new ItemRepository(ctx, units).AddAsync(item));

            // A category that has sub-categories cannot be deleted, whether or not it has items.
            var hasSubs = await Assert.ThrowsAsync<InvalidOperationException>(() => categories.DeleteAsync(oils));
            Assert.Contains("has sub categories", hasSubs.Message);
            // The refusal message gives the number of items that use the sub-category.
            var used = await Assert.ThrowsAsync<InvalidOperationException>(() => subCategories.DeleteAsync(industrial.Id));
            Assert.Contains("used by 1 item(s)", used.Message);
            // Moving a sub-category that is in use to another category is refused, even when its
            // name changes at the same time.
            industrial.CatId = paints;
            industrial.Name = "Industrial oils";
            await Assert.ThrowsAsync<InvalidOperationException>(() => subCategories.UpdateAsync(industrial));
            // The repository does not block this delete. The database foreign key does, raising
            // MySQL error 1451 because a row still refers to the unit.
            Assert.Equal(1451, (await Assert.ThrowsAnyAsync<MySqlException>(() => units.DeleteAsync(drum.Id))).Number);
        }
    }
}
