using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models.MasterModels;

namespace FiscalApp.Lib.Repositories.MasterRep
{
    /// <summary>
    /// Maintains the exchange rates a tenant works in. The base currency always
    /// rests at a rate of one — tenants may not touch it.
    /// </summary>
    public class TenantCurrencyRepository : MasterBase, IMasterRepository<TenantCurrency>
    {
        public TenantCurrencyRepository(ITenantContext tenantContext) : base(tenantContext)
        {

        }

        /// <summary>
        /// The base currency sorts first, then the rest by name. The INNER JOIN drops rows whose
        /// currency is missing from TblCurrency.
        /// </summary>
        public async Task<System.Collections.Generic.IEnumerable<TenantCurrency>> GetAllAsync()
        {
            SqlQuery = @"
SELECT tc.`Id`, tc.`CurrencyId`, tc.`ExchangeRate`, tc.`IsBaseCurrency`,
       tc.`CreatedAt`, tc.`UpdatedAt`,
       c.`Code` AS CurrencyCode, c.`Name` AS CurrencyName, c.`Symbol` AS CurrencySymbol
FROM `TblTenantCurrency` tc
INNER JOIN `TblCurrency` c ON tc.`CurrencyId` = c.`Id`
ORDER BY tc.`IsBaseCurrency` DESC, c.`Name` ASC;";

            return await GetDataListAsync<TenantCurrency>(SqlQuery, null);
        }

        /// <summary>
        /// Currencies have no status, so the active list is the full list.
        /// </summary>
        public async Task<System.Collections.Generic.IEnumerable<TenantCurrency>> GetActiveAsync()
        {
            return await GetAllAsync();
        }

        public async Task<TenantCurrency?> GetByIdAsync(int id)
        {
            SqlQuery = @"
SELECT tc.`Id`, tc.`CurrencyId`, tc.`ExchangeRate`, tc.`IsBaseCurrency`,
       tc.`CreatedAt`, tc.`UpdatedAt`,
       c.`Code` AS CurrencyCode, c.`Name` AS CurrencyName, c.`Symbol` AS CurrencySymbol
FROM `TblTenantCurrency` tc
INNER JOIN `TblCurrency` c ON tc.`CurrencyId` = c.`Id`
WHERE tc.`Id` = @Id;";

            return await GetDataSingleAsync<TenantCurrency>(SqlQuery, new { Id = id });
        }

        public async Task<bool> AddAsync(TenantCurrency model)
        {
            // A currency added here is never a second base.
            model.IsBaseCurrency = false;
            // The flag is cleared before validation, so validation never resets the rate to one
            // for an added currency.
            await ValidateAndOptimizeModelAsync(model);

            // A foreign currency is only worth tracking once a base exists to
            // convert from.
            SqlQuery = "SELECT * FROM TblTenantCurrency WHERE IsBaseCurrency=1";
            TenantCurrency? baseRow = await GetDataSingleAsync<TenantCurrency>(SqlQuery, null!);

            if (baseRow == null)
            {
                throw new Exception("Set base currency from company setup before add multiple currencies!!!");
            }

            if (baseRow.CurrencyId == model.CurrencyId)
            {
                throw new Exception("Currency already added as base!!!");
            }

            SqlQuery = @"
INSERT INTO `TblTenantCurrency` (`CurrencyId`, `ExchangeRate`, `IsBaseCurrency`)
VALUES (@CurrencyId, @ExchangeRate, @IsBaseCurrency);";

            // Zero rows means the insert wrote nothing.
            int rows = await ExecuteAsync(SqlQuery, model);

            return rows > 0;
        }

        public async Task<bool> UpdateAsync(TenantCurrency model)
        {
            await ValidateAndOptimizeModelAsync(model);

            // Check the stored flag as well as the model — a caller could send a
            // base row unmarked and slip past a model-only check.
            SqlQuery = "SELECT `IsBaseCurrency` FROM `TblTenantCurrency` WHERE `Id` = @Id;";
            // The short-circuit queries the stored flag only when the model is unflagged. Either
            // source being true blocks the change.
            bool storedIsBase = model.IsBaseCurrency
                                || await ExecuteScalarAsync<bool>(SqlQuery, new { Id = model.Id });

            if (storedIsBase)
            {
                throw new Exception("Cannot change the exchange rate of base currency!!!");
            }

            // Neither the currency nor the base flag is updatable here.
            SqlQuery = @"
UPDATE `TblTenantCurrency`
SET `ExchangeRate` = @ExchangeRate
WHERE `Id` = @Id AND `IsBaseCurrency` = 0;";

            // The IsBaseCurrency = 0 guard repeats the check in SQL, so a base row is never
            // rewritten. The result is false when the Id is missing.
            int rows = await ExecuteAsync(SqlQuery, model);

            return rows > 0;
        }

        public async Task<bool> DeleteAsync(int id)
        {
            // The base currency is the anchor every rate is measured against.
            // Removing it would leave the tenant with foreign rates and no
            // anchor, so it stays.
            SqlQuery = "SELECT `IsBaseCurrency` FROM `TblTenantCurrency` WHERE `Id` = @Id;";
            bool isBase = await ExecuteScalarAsync<bool>(SqlQuery, new { Id = id });

            // Only the base row is protected; any other currency is deleted outright.
            if (isBase)
            {
                throw new InvalidOperationException("The base currency cannot be removed. Set another currency as base first.");
            }

            SqlQuery = "DELETE FROM `TblTenantCurrency` WHERE `Id` = @Id;";

            int rows = await ExecuteAsync(SqlQuery, new { Id = id });

            return rows > 0;
        }

        public Task<bool> ToggleStatusAsync(int id, bool isActive)
        {
            throw new NotSupportedException("Tenant currencies do not support an active/inactive status — remove the currency instead.");
        }

        public async Task<bool> ValidateAndOptimizeModelAsync(TenantCurrency model)
        {
            // CurrencyId and ExchangeRate must both be positive before any lookup runs.
            if (model.CurrencyId <= 0)
            {
                throw new InvalidOperationException("A currency must be selected.");
            }

            if (model.ExchangeRate <= 0)
            {
                throw new InvalidOperationException("Exchange rate must be greater than zero.");
            }

            // The base rate always rests at one.
            if (model.IsBaseCurrency)
            {
                model.ExchangeRate = 1.000000m;
            }

            // A currency is tracked once, whether it is the base or a rate.
            SqlQuery = @"
SELECT COUNT(*) FROM `TblTenantCurrency`
WHERE `CurrencyId` = @CurrencyId AND `Id` <> @Id;";

            // Id <> @Id lets an update keep its own currency. The count includes the base row, so
            // the base currency cannot be added again.
            int clash = await ExecuteScalarAsync<int>(SqlQuery, new { model.CurrencyId, model.Id });

            if (clash > 0)
            {
                throw new InvalidOperationException("This currency is already added.");
            }

            return true;
        }
    }
}
