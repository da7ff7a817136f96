/*
 * Provides create, read, update, delete and status-toggle access to the currency table. Add and
 * Update first run ValidateAndOptimizeModelAsync, which normalises the model in place and throws
 * InvalidOperationException on bad or duplicate data. Only after that do they set their own SQL
 * and bind the model's properties by name. Validation reuses the shared SqlQuery for its duplicate
 * check, so each write must set its statement after validation returns.
 */
using Dapper;
using System.Threading.Tasks;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models.MasterModels;
using global::MySqlConnector;

namespace FiscalApp.Lib.Repositories.MasterRep;

public class CurrencyRepository : MasterBase, IMasterRepository<Currency>
{
    public CurrencyRepository(ITenantContext tenantContext)
        : base(tenantContext) { }

    public async Task<IEnumerable<Currency>> GetAllAsync()
    {
        SqlQuery = @"
SELECT `Id`, `Code`, `Name`, `RegionalName`, `Symbol`, `DecimalPlaces`, `IsActive`
FROM `TblCurrency`
ORDER BY `Name` ASC;";

        return await GetDataListAsync<Currency>(SqlQuery);
    }

    public async Task<IEnumerable<Currency>> GetActiveAsync()
    {
        SqlQuery = @"
SELECT `Id`, `Code`, `Name`, `RegionalName`, `Symbol`, `DecimalPlaces`, `IsActive`
FROM `TblCurrency`
WHERE `IsActive` = 1
ORDER BY `Name` ASC;";

        return await GetDataListAsync<Currency>(SqlQuery);
    }

    public async Task<Currency?> GetByIdAsync(int id)
    {
        SqlQuery = @"
SELECT `Id`, `Code`, `Name`, `RegionalName`, `Symbol`, `DecimalPlaces`, `IsActive`
FROM `TblCurrency`
WHERE `Id` = @Id;";

        return await GetDataSingleAsync<Currency>(SqlQuery, new { Id = id });
    }

    public async Task<bool> AddAsync(Currency model)
    {
        // The returned bool is ignored here. A failed check surfaces as an exception, which stops
        // the insert before it runs.
        await ValidateAndOptimizeModelAsync(model);

        SqlQuery = @"
INSERT INTO `TblCurrency` (`Code`, `Name`, `RegionalName`, `Symbol`, `DecimalPlaces`, `IsActive`)
VALUES (@Code, @Name, @RegionalName, @Symbol, @DecimalPlaces, @IsActive);";

        var rows = await ExecuteAsync(SqlQuery, model);
        return rows > 0;
    }

    public async Task<bool> UpdateAsync(Currency model)
    {
        // Validation runs before the UPDATE. Its duplicate check excludes this model's own Id, so
        // saving a currency with its unchanged code is allowed.
        await ValidateAndOptimizeModelAsync(model);

        SqlQuery = @"
UPDATE `TblCurrency`
SET `Code` = @Code, `Name` = @Name, `RegionalName` = @RegionalName,
    `Symbol` = @Symbol, `DecimalPlaces` = @DecimalPlaces, `IsActive` = @IsActive
WHERE `Id` = @Id;";

        var rows = await ExecuteAsync(SqlQuery, model);
        return rows > 0;
    }

    public async Task<bool> DeleteAsync(int id)
    {
        SqlQuery = "DELETE FROM `TblCurrency` WHERE `Id` = @Id;";

        var rows = await ExecuteAsync(SqlQuery, new { Id = id });
        return rows > 0;
    }

    public async Task<bool> ToggleStatusAsync(int id, bool isActive)
    {
        SqlQuery = @"
UPDATE `TblCurrency`
SET `IsActive` = @IsActive
WHERE `Id` = @Id;";

        var rows = await ExecuteAsync(SqlQuery, new { Id = id, IsActive = isActive ? 1 : 0 });
        return rows > 0;
    }

    /// <summary>
    /// Normalises the model, then checks in order: code present, code length, name present, decimal
    /// places, and duplicate code. For example, Code " usd " becomes "USD", which has length 3 and
    /// passes. DecimalPlaces of 7 fails the inclusive 0 to 6 range.
    /// </summary>
    public async Task<bool> ValidateAndOptimizeModelAsync(Currency model)
    {
        model.Code = model.Code?.Trim().ToUpperInvariant();
        model.Name = model.Name?.Trim();
        // Symbol is only trimmed, never checked, so it may be empty.
        model.Symbol = model.Symbol?.Trim();

        if (string.IsNullOrWhiteSpace(model.Code))
        {
            throw new InvalidOperationException("Currency code is required.");
        }

        if (model.Code.Length > 10)
        {
            throw new InvalidOperationException("Currency code must be 10 characters or fewer.");
        }

        if (string.IsNullOrWhiteSpace(model.Name))
        {
            throw new InvalidOperationException("Currency name is required.");
        }

        if (model.DecimalPlaces < 0 || model.DecimalPlaces > 6)
        {
            throw new InvalidOperationException("Decimal places must be between 0 and 6.");
        }

        SqlQuery = @"
SELECT COUNT(*) FROM `TblCurrency`
WHERE `Code` = @Code AND `Id` <> @Id;";

        // Counts other rows that share the normalised code. When updating Id 5 to "USD", a
        // different row already holding "USD" gives a count of 1, and the method throws.
        var duplicateCodeFound = await ExecuteScalarAsync<int>(SqlQuery, new { Code = model.Code, Id = model.Id });
        if (duplicateCodeFound > 0)
        {
            throw new InvalidOperationException($"A currency with code '{model.Code}' already exists.");
        }

        return true;
    }
}
