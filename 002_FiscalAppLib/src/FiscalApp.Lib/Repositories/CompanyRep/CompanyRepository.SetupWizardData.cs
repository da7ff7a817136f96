using Dapper;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Models.CompanyModels;

namespace FiscalApp.Lib.Repositories.CompanyRep;

/// <summary>
/// Data layer for the Company module — pure SQL, application-side logic untouched.
///
/// Methods take an explicit companyId and open the matching tenant database.
/// </summary>
public partial class CompanyRepository : RepoBase, ICompanyRepository
{
    #region Setup

    /// <summary>
    /// Read the company row for the Setup Wizard with all static dropdown lists for the initial shell setup.
    /// Includes countries, currencies, country regions and regional cities.
    /// </summary>
    /// <param name="companyId">The selected company ID to load.</param>
    public async Task<CompanySetupData> GetCompanySetupDataAsync(int companyId)
    {
        // Company fields come from the master row, while every list and flag below comes from that
        // company's own tenant database through its DbConnectionString.
        var company = await GetConfigurableCompanyAsync(companyId);
        var data = new CompanySetupData
        {
            CompanyId = company.Id,
            CompanyName = company.CompanyName,
            BusinessType = company.BusinessType,
            SetupStep = company.SetupStep,
            ChartTemplates = await GetChartTemplatesAsync(true)

        };
        using var db = DapperConnection(company.DbConnectionString);
        // Step-1 seed lists.
        data.Countries = (await db.QueryAsync<SetupListItem>("SELECT `Id`, `Code`, `Name` FROM `TblCountries` ORDER BY `Name`;")).ToList();
        // Name is built as "Code · Name" for display, while Code stays bare so the currency-code
        // match below can compare against it.
        data.Currencies = (await db.QueryAsync<SetupListItem>("SELECT `Id`, `Code`, CONCAT(`Code`, ' · ', `Name`) AS `Name` FROM `TblCurrency` ORDER BY `Code`;")).ToList();
        data.Regions = (await db.QueryAsync<SetupListItem>("SELECT `Id`, `Name`, `CountryId` AS `ParentId` FROM `TblRegions` ORDER BY `Name`;")).ToList();
        data.Cities = (await db.QueryAsync<SetupListItem>("SELECT `Id`, `Name`, `RegionId` AS `ParentId` FROM `TblCities` ORDER BY `Name`;")).ToList();
        // Post-setup edit state — same per-tenant DB open as the lists above.
        data.HasAccounts = await db.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM `TblAccount`;") > 0;
        data.HasBranch = await db.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM `TblBranch`;") > 0;
        data.HasWarehouse = await db.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM `TblWarehouse`;") > 0;
        data.HasTaxes = await db.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM `TblTaxTemplate`;") > 0;
        // A null result means no base currency row exists yet. An existing base currency always
        // wins over the currency derived from the country below.
        var baseCurrency = await db.ExecuteScalarAsync<int?>("SELECT `CurrencyId` FROM `TblTenantCurrency` WHERE `IsBaseCurrency` = 1 LIMIT 1;");
        data.HasBaseCurrency = baseCurrency != null;
        // Per-company fields the wizard prefills + the saved-logo indicator.
        var profile = await db.QueryFirstOrDefaultAsync<(int?, int?, int?, string?, string?, string?, string?, string?, bool)>(@"
SELECT `CountryId`, `RegionId`, `CityId`, `BuildingNo`, `StreetName`, `District`, `PostalCode`, `AdditionalNo`, `LogoImage` IS NOT NULL
FROM `TblTenantCompany` LIMIT 1;");
        data.HasLogo = profile.Item9;
        // The saved tenant profile wins over the master company row. A non-positive company
        // CountryId becomes 0, which matches no country, so no currency code and no country
        // template follow from it.
        int countryId = profile.Item1 ?? (company.CountryId > 0 ? company.CountryId : 0);
        // Template choice follows the wizard's Country; the base currency follows its matching currency (SAR/AED/KWD/BHD/OMR/QAR/INR);
        // unknown country codes get no currency code.
        string? countryCode = data.Countries.FirstOrDefault(c => c.Id == countryId)?.Code;
        string? currencyCode = countryCode switch
        {
            "SA" => "SAR", "AE" => "AED", "KW" => "KWD", "BH" => "BHD",
            "OM" => "OMR", "QA" => "QAR", "IN" => "INR", _ => null
        };

        // Templates are tried in this order: one for the wizard country, then the built-in trading
        // one, then any template at all. When countryCode is null, this also matches templates
        // whose CountryCode is null. ChartTemplateId is 0 only when there are no templates.
        var template = data.ChartTemplates.FirstOrDefault(t => t.CountryCode == countryCode)
            ?? data.ChartTemplates.FirstOrDefault(t => t.IsBuiltIn && t.BusinessType == "trading")
            ?? data.ChartTemplates.FirstOrDefault();
        data.Defaults = new TenantSetupOptions
        {
            CountryId = countryId,
            BaseCurrencyId = baseCurrency ?? data.Currencies.FirstOrDefault(c => c.Code == currencyCode)?.Id ?? 0,
            RegionId = profile.Item2,
            CityId = profile.Item3,
            BuildingNo = profile.Item4 ?? company.BuildingNo,
            StreetName = profile.Item5 ?? company.StreetName,
            District = profile.Item6 ?? company.District,
            PostalCode = profile.Item7 ?? company.PostalCode,
            AdditionalNo = profile.Item8 ?? company.AdditionalNo,
            BranchAddress = company.Address,
            BranchRegionId = profile.Item2,
            BranchCityId = profile.Item3,
            ChartTemplateId = template?.Id ?? 0,
            SeedTaxes = !data.HasTaxes
        };

        // This must run after Defaults is built because it reads BaseCurrencyId. A BaseCurrencyId
        // of 0 finds no currency and leaves the code null.
        data.CompanyCurrencyCode = data.Currencies.FirstOrDefault(c => c.Id == data.Defaults.BaseCurrencyId)?.Code;
        // Both helpers reuse the tenant connection opened above, which stays open until this
        // method returns.
        await AddSetupTemplatesAsync(data, db);
        await AddSetupSettingsAsync(data, company, countryCode, db);
        return data;
    }
    #endregion

}
