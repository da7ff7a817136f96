/*
 * Checks price lists on the shared tenant company. One test builds a list with a manual price and
 * a percentage price and reads the effective prices back through the list and through the item,
 * then edits, deactivates and deletes it. The other expects a list with a taken name, a repeated
 * item and unit, or a negative manual price to be refused. CategoryAsync reuses the Stationery
 * category if another test has already made it.
 */
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Models;
using FiscalApp.Models.MasterModels;
using Xunit;

namespace FiscalApp.Tests.MasterData
{
    [Collection("tenant")]
    public class PriceListTests
    {
        private readonly TenantFixture _t;
        public PriceListTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task A_price_list_sets_manual_and_percentage_prices_that_items_and_documents_read()
        {
            var ctx = _t.SignIn();
            int stationery = await MasterSetup.CategoryAsync(ctx, "Stationery");
            var pens = await MasterSetup.NewProductAsync(ctx, stationery, "ST-1", "Ball pen box", 20);
            var paper = await MasterSetup.NewProductAsync(ctx, stationery, "ST-2", "A4 paper ream", 18);
            var lists = new PriceListRepository(ctx);

            // The name carries spaces that the read below must not show, and DifferenceAsDiscount
            // is carried through to the item's price list entries.
            var wholesale = new PriceListMas
            {
                PriceListName = " Wholesale ", IsActive = true, DifferenceAsDiscount = true,
                priceListDtls = new List<PriceListDtl>
                {
                    new() { ItemId = pens.ItemId, UnitId = MasterSetup.Pieces, Mode = PriceEntryMode.Manual, ManualPrice = 17.5m },
                    new() { ItemId = paper.ItemId, UnitId = MasterSetup.Pieces, Mode = PriceEntryMode.PercentageDifference, PercentValue = 90 }
                }
            };
            Assert.True(await lists.AddAsync(wholesale));
            var read = (await lists.GetByIdAsync(wholesale.Id))!;
            Assert.Equal("Wholesale", read.PriceListName);
            // Lines come back ordered by item name, which is the reverse of the order they were
            // added in.
            Assert.Equal(new[] { "A4 paper ream", "Ball pen box" }, read.priceListDtls.Select(d => d.ItemName));
            Assert.Equal(17.5m, await lists.GetEffectivePriceAsync(wholesale.Id, pens.ItemId, MasterSetup.Pieces));
            // With PercentValue 90 on an item whose base price is 18, the expected price is 18 ×
            // 0.9 = 16.2. The manual line returns its 17.5 unchanged.
            Assert.Equal(16.2m, await lists.GetEffectivePriceAsync(wholesale.Id, paper.ItemId, MasterSetup.Pieces));
            // No line matches unit 999, so the lookup returns null.
            Assert.Null(await lists.GetEffectivePriceAsync(wholesale.Id, paper.ItemId, 999));

            var entry = Assert.Single((await new ItemRepository(ctx, new UnitRepository(ctx)).GetByIdAsync(paper.ItemId))!.PriceListEntries);
            Assert.Equal(("Wholesale", 16.2m, true), (entry.PriceListName, entry.EffectivePrice, entry.DifferenceAsDiscount));

            // UpdateAsync is given the edited detail list and the reread shows one line, so the
            // stored lines are expected to follow the list that is passed in.
            read.priceListDtls.RemoveAll(d => d.ItemId == pens.ItemId);
            read.Note = "Paper only";
            Assert.True(await lists.UpdateAsync(read));
            Assert.Single((await lists.GetByIdAsync(wholesale.Id))!.priceListDtls);
            Assert.True(await lists.ToggleStatusAsync(wholesale.Id, false));
            Assert.DoesNotContain(await lists.GetActiveAsync(), l => l.Id == wholesale.Id);
            // Once the list is inactive, the item no longer reports an entry from it.
            Assert.Empty((await new ItemRepository(ctx, new UnitRepository(ctx)).GetByIdAsync(paper.ItemId))!.PriceListEntries);
            Assert.True(await lists.DeleteAsync(wholesale.Id));
            Assert.Null(await lists.GetByIdAsync(wholesale.Id));
        }

        [Fact]
        public async Task A_price_list_refuses_an_item_unit_twice_a_negative_price_and_a_taken_name()
        {
            var ctx = _t.SignIn();
            var stapler = await MasterSetup.NewProductAsync(ctx, await MasterSetup.CategoryAsync(ctx, "Stationery"), "ST-3", "Stapler");
            var lists = new PriceListRepository(ctx);
            // Every line is the stapler in pieces, so two lines in one list repeat the same item
            // and unit.
            PriceListDtl Line(decimal price) => new() { ItemId = stapler.ItemId, UnitId = MasterSetup.Pieces, Mode = PriceEntryMode.Manual, ManualPrice = price };

            Assert.True(await lists.AddAsync(new PriceListMas { PriceListName = "Schools", IsActive = true, priceListDtls = new() { Line(9) } }));
            // This has the same name as the list added above, so it fails even with no lines.
            await Assert.ThrowsAsync<InvalidOperationException>(() => lists.AddAsync(new PriceListMas { PriceListName = "Schools", IsActive = true, priceListDtls = new() }));
            Assert.Contains("Duplicate item/unit", (await Assert.ThrowsAsync<InvalidOperationException>(() =>
                lists.AddAsync(new PriceListMas { PriceListName = "Offices", IsActive = true, priceListDtls = new() { Line(9), Line(8) } }))).Message);
            await Assert.ThrowsAsync<InvalidOperationException>(() =>
                lists.AddAsync(new PriceListMas { PriceListName = "Offices", IsActive = true, priceListDtls = new() { Line(-1) } }));
            // Neither refused Offices list left a row behind.
            Assert.DoesNotContain(await lists.GetAllAsync(), l => l.PriceListName == "Offices");
        }
    }
}
