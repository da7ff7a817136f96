/*
 * Reads the signed-in tenant's company profile and checks its name, country and currencies. It
 * then saves the address through UpdateAsync and a logo through UpdateLogoAsync, and a single Get
 * afterwards must return both. The test runs in the "tenant" xUnit collection with the other
 * settings and sales tests.
 */
using FiscalApp.Lib.Repositories.MasterRep;
using Xunit;

namespace FiscalApp.Tests.Settings
{
    [Collection("tenant")]
    public class CompanyProfileTests
    {
        private readonly TenantFixture _t;
        public CompanyProfileTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task The_company_profile_shows_its_country_and_currencies_and_keeps_its_address_and_logo()
        {
            var company = new TenantCompanyRepository(_t.SignIn());
            var profile = (await company.Get())!;
            Assert.Equal("Gulf Trading LLC", profile.Name);
            Assert.Equal("AE", profile.country.Code);
            Assert.Equal("AED", profile.BaseCurrency.Code);
            Assert.Contains(profile.AssignedCurrencies, c => c.Code == "AED");

            profile.BuildingNo = "12";
            profile.StreetName = "Sheikh Zayed Road";
            profile.District = "Trade Centre";
            profile.PostalCode = "00000";
            profile.AdditionalNo = "4410";
            // UpdateAsync's result isn't asserted here; the read-back below is the check.
            await company.UpdateAsync(profile);
            var logo = new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };
            Assert.True(await company.UpdateLogoAsync(logo));

            var saved = (await company.Get())!;
            Assert.Equal(("12", "Sheikh Zayed Road", "Trade Centre", "00000", "4410"),
                (saved.BuildingNo, saved.StreetName, saved.District, saved.PostalCode, saved.AdditionalNo));
            // xUnit compares the byte arrays element by element, so the stored logo must come back
            // unchanged.
            Assert.Equal(logo, saved.LogoImage);
        }
    }
}
