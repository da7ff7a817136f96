/*
 * Serves the countries table as read-mostly reference data. Three queries read it ordered by Name:
 * all rows, active rows only, or one row by Id. The only write allowed is flipping IsActive. Add,
 * update, delete and validation throw NotSupportedException, so no country row can be created or
 * edited through this class.
 */
using Dapper;
using System.Threading.Tasks;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models.CommonModels;
using global::MySqlConnector;

namespace FiscalApp.Lib.Repositories.MasterRep;

public class CountryRepository : MasterBase, IMasterRepository<Country>
{
    public CountryRepository(ITenantContext tenantContext)
        : base(tenantContext) { }

    public async Task<IEnumerable<Country>> GetAllAsync()
    {
        SqlQuery = @"
SELECT `Id`, `Code`, `Name`, `RegionalName`, `IsActive`
FROM `TblCountries`
ORDER BY `Name` ASC;";

        return await GetDataListAsync<Country>(SqlQuery);
    }

    /// <summary>
    /// Differs from GetAllAsync only by the IsActive = 1 filter; both keep alphabetical Name order.
    /// </summary>
    public async Task<IEnumerable<Country>> GetActiveAsync()
    {
        SqlQuery = @"
SELECT `Id`, `Code`, `Name`, `RegionalName`, `IsActive`
FROM `TblCountries`
WHERE `IsActive` = 1
ORDER BY `Name` ASC;";

        return await GetDataListAsync<Country>(SqlQuery);
    }

    public async Task<Country?> GetByIdAsync(int id)
    {
        SqlQuery = @"
SELECT `Id`, `Code`, `Name`, `RegionalName`, `IsActive`
FROM `TblCountries`
WHERE `Id` = @Id;";

        return await GetDataSingleAsync<Country>(SqlQuery, new { Id = id });
    }

    public Task<bool> AddAsync(Country model)
    {
        throw new NotSupportedException("Countries are static reference data and cannot be added through this application.");
    }

    public Task<bool> UpdateAsync(Country model)
    {
        throw new NotSupportedException("Countries are static reference data and cannot be modified through this application.");
    }

    public Task<bool> DeleteAsync(int id)
    {
        throw new NotSupportedException("Countries are static reference data and cannot be deleted through this application.");
    }

    /// <summary>
    /// The bool is mapped to 1 or 0 before binding. The result is true when at least one row was
    /// affected, so an unknown Id yields false rather than an exception.
    /// </summary>
    public async Task<bool> ToggleStatusAsync(int id, bool isActive)
    {
        SqlQuery = @"
UPDATE `TblCountries`
SET `IsActive` = @IsActive
WHERE `Id` = @Id;";

        var rows = await ExecuteAsync(SqlQuery, new { Id = id, IsActive = isActive ? 1 : 0 });
        return rows > 0;
    }

    public Task<bool> ValidateAndOptimizeModelAsync(Country model)
    {
        throw new NotSupportedException("Countries are static reference data and are not validated for write operations.");
    }
}
