/*
 * Reads and writes region rows in TblRegions through base-class query helpers, listing them
 * ordered by name or fetching one by id. AddAsync and UpdateAsync both call
 * ValidateAndOptimizeModelAsync first. That call normalises the model in place, checks that the
 * referenced country row exists, and rejects a same-named region in that country before the write
 * runs. Each method stores its SQL in the inherited SqlQuery member just before handing it to a
 * helper. Validation therefore overwrites that member, and the write assigns it again afterwards.
 */
using Dapper;
using System.Data.Common;
using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Models.CommonModels;

namespace FiscalApp.Lib.Repositories.MasterRep
{
    public class RegionRepository : MasterBase, IMasterRepository<Region>
    {
        public RegionRepository(ITenantContext tenantContext) : base(tenantContext) { }

        public async Task<IEnumerable<Region>> GetAllAsync()
        {
            SqlQuery = @"
SELECT `Id`, `CountryId`, `Name`, `RegionalName`, `SubdivisionCode`
FROM `TblRegions`
ORDER BY `Name` ASC;";

            return await GetDataListAsync<Region>(SqlQuery);
        }

        public async Task<Region?> GetByIdAsync(int id)
        {
            SqlQuery = @"
SELECT `Id`, `CountryId`, `Name`, `RegionalName`, `SubdivisionCode`
FROM `TblRegions`
WHERE `Id` = @Id;";

            return await GetDataSingleAsync<Region>(SqlQuery, new { Id = id });
        }

        public async Task<bool> AddAsync(Region model)
        {
            // Validation must run before the INSERT text is assigned, because it reuses SqlQuery
            // for its own lookups.
            await ValidateAndOptimizeModelAsync(model);
            SqlQuery = @"
INSERT INTO `TblRegions` (`CountryId`, `Name`, `RegionalName`, `SubdivisionCode`)
VALUES (@CountryId, @Name, @RegionalName, @SubdivisionCode);";

            // The model is passed whole as the parameter object; the result is true only when the
            // command reports at least one affected row.
            return await ExecuteAsync(SqlQuery, model) > 0;
        }

        public async Task<bool> UpdateAsync(Region model)
        {
            await ValidateAndOptimizeModelAsync(model);
            SqlQuery = @"
UPDATE `TblRegions`
SET `CountryId` = @CountryId, `Name` = @Name, `RegionalName` = @RegionalName, `SubdivisionCode` = @SubdivisionCode
WHERE `Id` = @Id;";

            return await ExecuteAsync(SqlQuery, model) > 0;
        }

        public async Task<bool> DeleteAsync(int id)
        {
            SqlQuery = @"DELETE FROM `TblRegions` WHERE `Id` = @Id;";
            return await ExecuteAsync(SqlQuery, new { Id = id }) > 0;
        }

        public Task<bool> ToggleStatusAsync(int id, bool isActive)
            => throw new NotSupportedException("Regions do not support an active/inactive status.");

        public async Task<bool> ValidateAndOptimizeModelAsync(Region model)
        {
            // A null name stays null and is then rejected by the required-name check below.
            model.Name = model.Name?.Trim();
            // A blank or whitespace code is stored as null; any other value is trimmed and
            // upper-cased, so " de-by " becomes "DE-BY".
            model.SubdivisionCode = string.IsNullOrWhiteSpace(model.SubdivisionCode)
                ? null : model.SubdivisionCode.Trim().ToUpperInvariant();

            if (string.IsNullOrWhiteSpace(model.Name))
            {
                throw new InvalidOperationException("Region name is required.");
            }

            // Zero or negative ids are treated as "no country chosen" and fail before any database
            // round trip.
            if (model.CountryId <= 0)
            {
                throw new InvalidOperationException("Country is required.");
            }

            SqlQuery = @"SELECT COUNT(*) FROM `TblCountries` WHERE `Id` = @CountryId;";
            int countryExists = await ExecuteScalarAsync<int>(SqlQuery, new { CountryId = model.CountryId });
            if (countryExists == 0)
            {
                throw new InvalidOperationException("The selected country does not exist.");
            }

            // Uniqueness is per-country: two different countries may each have a subdivision
            // with the same name, but one country must not record the same one twice.
            SqlQuery = @"
SELECT COUNT(*) FROM `TblRegions`
WHERE `Name` = @Name AND `CountryId` = @CountryId AND `Id` <> @Id;";

            // The Id <> @Id condition excludes the row being edited, so an update may keep its own
            // name.
            int duplicates = await ExecuteScalarAsync<int>(SqlQuery,
                new { Name = model.Name, CountryId = model.CountryId, model.Id });
            if (duplicates > 0)
            {
                throw new InvalidOperationException($"A region named '{model.Name}' already exists in this country.");
            }

            return true;
        }

        /// <summary>
        /// Regions have no active flag, so the active list is the full list.
        /// </summary>
        public Task<IEnumerable<Region>> GetActiveAsync() => GetAllAsync();
    }
}
