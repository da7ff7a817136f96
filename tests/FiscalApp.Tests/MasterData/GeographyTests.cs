/*
 * Tests the country, region and city repositories. Countries are read-only reference data that can
 * be listed and read, while regions and cities can be added, edited and deleted, with text trimmed
 * and codes upper-cased. A region name must be unique within its country, and a city name within
 * its region. Each parent id is checked when a row is added, and a city takes its country from its
 * region.
 */
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Models.CommonModels;
using Xunit;

namespace FiscalApp.Tests.MasterData
{
    [Collection("tenant")]
    public class GeographyTests
    {
        private readonly TenantFixture _t;
        public GeographyTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task Regions_and_cities_are_kept_under_the_read_only_country_list()
        {
            var ctx = _t.SignIn();
            var countries = new CountryRepository(ctx);
            // Country 784 has the code "AE", and the other tests add their regions under it.
            Assert.Equal("AE", (await countries.GetByIdAsync(784))!.Code);
            Assert.Contains(await countries.GetAllAsync(), c => c.Code == "SA");
            Assert.Contains(await countries.GetActiveAsync(), c => c.Code == "AE");
            // The country repository refuses to add rows, throwing NotSupportedException.
            await Assert.ThrowsAsync<NotSupportedException>(() => countries.AddAsync(new Country { Id = 999, Code = "XX", Name = "Nowhere" }));

            var regions = new RegionRepository(ctx);
            // The name is trimmed, and the subdivision code is trimmed and upper-cased, as the
            // lookup and assertion that follow check.
            Assert.True(await regions.AddAsync(new Region { CountryId = 784, Name = " Fujairah ", SubdivisionCode = " fuj " }));
            var region = (await regions.GetAllAsync()).Single(r => r.Name == "Fujairah");
            Assert.Equal("FUJ", region.SubdivisionCode);

            var cities = new CityRepository(ctx);
            Assert.True(await cities.AddAsync(new City { RegionId = region.Id, Name = "Dibba" }));
            var city = (await cities.GetAllAsync()).Single(c => c.Name == "Dibba");
            Assert.Equal(784, city.CountryId);   // taken from its region
            city.Name = "Dibba Al-Fujairah";
            Assert.True(await cities.UpdateAsync(city));
            Assert.Equal("Dibba Al-Fujairah", (await cities.GetByIdAsync(city.Id))!.Name);

            // A non-Latin regional name is saved and read back to check that it is stored intact.
            region.RegionalName = "الفجيرة";
            Assert.True(await regions.UpdateAsync(region));
            Assert.Equal("الفجيرة", (await regions.GetByIdAsync(region.Id))!.RegionalName);
            // The city is deleted before the region it belongs to.
            Assert.True(await cities.DeleteAsync(city.Id));
            Assert.True(await regions.DeleteAsync(region.Id));
            Assert.Null(await regions.GetByIdAsync(region.Id));
        }

        [Fact]
        public async Task A_region_name_is_unique_within_its_country_and_a_city_name_within_its_region()
        {
            var ctx = _t.SignIn();
            var regions = new RegionRepository(ctx);
            Assert.True(await regions.AddAsync(new Region { CountryId = 784, Name = "Eastern Province" }));
            // Country 682 only needs to be a different existing country, so the same region name
            // is allowed there.
            Assert.True(await regions.AddAsync(new Region { CountryId = 682, Name = "Eastern Province" }));   // another country
            var again = await Assert.ThrowsAsync<InvalidOperationException>(() => regions.AddAsync(new Region { CountryId = 784, Name = "Eastern Province" }));
            Assert.Contains("already exists in this country", again.Message);
            // A country id with no country row is refused with InvalidOperationException.
            await Assert.ThrowsAsync<InvalidOperationException>(() => regions.AddAsync(new Region { CountryId = 999, Name = "Atlantis" }));

            // The two ids belong to regions in different countries, so a city of the same name
            // fits under each of them.
            var ids = (await regions.GetAllAsync()).Where(r => r.Name == "Eastern Province").Select(r => r.Id).ToList();
            var cities = new CityRepository(ctx);
            Assert.True(await cities.AddAsync(new City { RegionId = ids[0], Name = "Khor Fakkan" }));
            Assert.True(await cities.AddAsync(new City { RegionId = ids[1], Name = "Khor Fakkan" }));
            await Assert.ThrowsAsync<InvalidOperationException>(() => cities.AddAsync(new City { RegionId = ids[0], Name = "Khor Fakkan" }));
            // A region id with no region row is refused just like a duplicate city name.
            await Assert.ThrowsAsync<InvalidOperationException>(() => cities.AddAsync(new City { RegionId = 99999, Name = "Lost City" }));
        }
    }
}
