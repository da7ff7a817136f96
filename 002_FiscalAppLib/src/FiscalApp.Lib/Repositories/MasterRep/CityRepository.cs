/*
 * Maintains `TblCities` rows, each belonging to a region within a country. `AddAsync` and
 * `UpdateAsync` both run `ValidateAndOptimizeModelAsync` first. That method also overwrites the
 * model's `CountryId` with the country of the chosen region, so the stored country always follows
 * the region. Cities have no active flag, so the status operations throw `NotSupportedException`.
 */
using Dapper;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models.CommonModels;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FiscalApp.Lib.Repositories.MasterRep
{
    public class CityRepository : MasterBase, IMasterRepository< City>
    {
        public CityRepository(ITenantContext tenantContext) : base(tenantContext)
        {

        }
        public  async Task<IEnumerable< City>> GetAllAsync()
        {
            SqlQuery = @"
SELECT `Id`, `CountryId`, `RegionId`, `Name`, `RegionalName`
FROM `TblCities`
ORDER BY `Name` ASC;";
            var response = await GetDataListAsync<City>(SqlQuery);
            return response;
        }

        public async Task<City?> GetByIdAsync(int id)
        {
            SqlQuery = @"
SELECT `Id`, `CountryId`, `RegionId`, `Name`, `RegionalName`
FROM `TblCities`
WHERE `Id` = @Id;";
            var response = await GetDataSingleAsync<City>(SqlQuery, new { Id = id });
            return response;
        }
        public async Task<bool> AddAsync(City model)
        {
            await ValidateAndOptimizeModelAsync(model);
            SqlQuery = @"
INSERT INTO `TblCities` (`CountryId`, `RegionId`, `Name`, `RegionalName`)
VALUES (@CountryId, @RegionId, @Name, @RegionalName);";
            // The full model is passed and its properties bind by name. `CountryId` at this point
            // is the value set during validation, not the caller's.
            var rows = await ExecuteAsync(SqlQuery,  model);
            return  rows > 0;
        }

        public async Task<bool> UpdateAsync(City model)
        {
            await ValidateAndOptimizeModelAsync(model);
            SqlQuery = @"
UPDATE `TblCities`
SET `CountryId` = @CountryId, `RegionId` = @RegionId, `Name` = @Name, `RegionalName` = @RegionalName
WHERE `Id` = @Id;";
            var rows = await ExecuteAsync(SqlQuery,  model);
            return rows > 0;
        }

        public async Task<bool> DeleteAsync(int id)
        {
            SqlQuery = @"DELETE FROM `TblCities` WHERE `Id` = @Id;";
            var rows = await ExecuteAsync(SqlQuery, new { Id = id });
            return rows > 0;
        }

        public Task<bool> ToggleStatusAsync(int id, bool isActive)
            => throw new NotSupportedException("Cities do not support an active/inactive status.");
      
        /// <summary>
        /// Runs before every add and update. It trims `Name`, requires it and a positive
        /// `RegionId`, derives `CountryId` from the region, and rejects a duplicate name within
        /// that region.
        /// </summary>
        public async Task<bool> ValidateAndOptimizeModelAsync(City model)
        {
            // Trim values
            model.Name = model.Name?.Trim();

                // --- Validation ---
                if (string.IsNullOrWhiteSpace(model.Name))
                throw new InvalidOperationException("City name is required.");

            if (model.RegionId <= 0)
                throw new InvalidOperationException("Region is required.");

            // Confirm region exists and pull its country
            SqlQuery = @"SELECT `CountryId` FROM `TblRegions` WHERE `Id` = @RegionId;";
            // A nullable result lets a missing region (null) be told apart from a real country id.
            var countryId = await ExecuteScalarAsync<Nullable<int>>(SqlQuery, new { model.RegionId });
            if (countryId == null)
                throw new InvalidOperationException("The selected region does not exist.");
            // Whatever `CountryId` the caller sent is replaced here. For example, a city submitted
            // with `CountryId` 7 under a region whose country is 2 is saved with 2.
            model.CountryId = countryId.Value;

            // Prevent duplicate names within the same region
            SqlQuery = @"
SELECT COUNT(*) FROM `TblCities`
WHERE `Name` = @Name AND `RegionId` = @RegionId AND `Id` <> @Id;";
            // The same name may exist in other regions. Excluding the model's own `Id` lets an
            // unchanged city be saved again.
            var countcity = await ExecuteScalarAsync<int>(SqlQuery, new { model.Name, model.RegionId, Id=model.Id });
            if (countcity > 0)
                throw new InvalidOperationException($"A city named '{model.Name}' already exists in this region.");

            return true;
        }

        public Task<IEnumerable<City>> GetActiveAsync()
            => throw new NotSupportedException("Cities do not support an active/inactive status.");
    }
}
