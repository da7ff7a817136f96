/*
 * Manages rows of TblUnits through the MasterBase helpers. As in TermRepository, add and update
 * first run ValidateAndOptimizeModelAsync, which trims and normalizes the model in place. It
 * throws on a missing name, or on a name or code already used by another row. Units have no status
 * column, so GetActiveAsync returns the full list while ToggleStatusAsync throws.
 */
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models.MasterModels;

namespace FiscalApp.Lib.Repositories.MasterRep
{
    public class UnitRepository : MasterBase, IMasterRepository<Unit>
    {
        public UnitRepository(ITenantContext tenantContext) : base(tenantContext) { }

        public async Task<IEnumerable<Unit>> GetAllAsync()
        {
            SqlQuery = @"
SELECT `Id`, `Code`, `Name`, `UneceCode`
FROM `TblUnits`
ORDER BY `Name` ASC;";

            return await GetDataListAsync<Unit>(SqlQuery);
        }

        public Task<IEnumerable<Unit>> GetActiveAsync()
        {
            // Units have no IsActive column, so the active listing is simply the full list.
            return GetAllAsync();
        }

        public async Task<Unit> GetByIdAsync(int id)
        {
            SqlQuery = @"
SELECT `Id`, `Code`, `Name`, `UneceCode`
FROM `TblUnits`
WHERE `Id` = @Id;";

            return await GetDataSingleAsync<Unit>(SqlQuery, new { Id = id });
        }

        public async Task<bool> AddAsync(Unit model)
        {
            await ValidateAndOptimizeModelAsync(model);

            SqlQuery = @"
INSERT INTO `TblUnits` (`Code`, `Name`, `UneceCode`)
VALUES (@Code, @Name, @UneceCode);";

            // The model itself is the parameter object, so its Code, Name and UneceCode properties
            // fill the placeholders; Id is not in the column list.
            var matches = await ExecuteAsync(SqlQuery, model);

            return matches > 0;
        }

        public async Task<bool> UpdateAsync(Unit model)
        {
            await ValidateAndOptimizeModelAsync(model);

            SqlQuery = @"
UPDATE `TblUnits`
SET `Code` = @Code, `Name` = @Name, `UneceCode` = @UneceCode
WHERE `Id` = @Id;";

            // Matches on Id and returns false when no row is reported as affected, for example for
            // an Id that does not exist.
            var matches = await ExecuteAsync(SqlQuery, model);

            return matches > 0;
        }

        public async Task<bool> DeleteAsync(int id)
        {
            SqlQuery = "DELETE FROM `TblUnits` WHERE `Id` = @Id;";
            var affected = await ExecuteAsync(SqlQuery, new { Id = id });

            return affected > 0;
        }

        public Task<bool> ToggleStatusAsync(int id, bool isActive)
        {
            throw new NotSupportedException("Units do not support an active/inactive status.");
        }

        public async Task<bool> ValidateAndOptimizeModelAsync(Unit model)
        {
            // Null Code and Name stay null, while a blank Code trims to an empty string and is
            // stored that way, since only Name is required below.
            model.Code = model.Code?.Trim();
            model.Name = model.Name?.Trim();
            // A blank UneceCode is stored as null; otherwise it is trimmed and upper-cased, so "
            // ab " becomes "AB".
            model.UneceCode = string.IsNullOrWhiteSpace(model.UneceCode) ? null : model.UneceCode.Trim().ToUpperInvariant();

            if (string.IsNullOrWhiteSpace(model.Name))
            {
                throw new InvalidOperationException("Unit name is required.");
            }

            // Name uniqueness is checked against every other Id, so an update may keep its own
            // name.
            SqlQuery = @"
SELECT COUNT(*) FROM `TblUnits`
WHERE `Name` = @Name AND `Id` <> @Id;";

            var duplicateCount = await ExecuteScalarAsync<int>(SqlQuery, new
            {
                model.Name,
                model.Id
            });

            if (duplicateCount > 0)
            {
                throw new InvalidOperationException($"A unit named '{model.Name}' already exists.");
            }

            // The code check runs only for a non-blank Code, so any number of units may have no
            // code. A non-blank Code must not match another row's code.
            if (!string.IsNullOrWhiteSpace(model.Code))
            {
                SqlQuery = @"
SELECT COUNT(*) FROM `TblUnits`
WHERE `Code` = @Code AND `Id` <> @Id;";

                var codeCount = await ExecuteScalarAsync<int>(SqlQuery, new
                {
                    model.Code,
                    model.Id
                });

                if (codeCount > 0)
                {
                    throw new InvalidOperationException($"A unit with code '{model.Code}' already exists.");
                }
            }

            return true;
        }
    }
}
