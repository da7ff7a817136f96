/*
 * Reads and writes payment-mode rows through SQL handed to base-class helpers, each method first
 * setting the shared SqlQuery field and then running it. AddAsync and UpdateAsync first run
 * ValidateAndOptimizeModelAsync, which throws InvalidOperationException on bad input rather than
 * returning false. Every write reports success as at least one affected row, so an Id that matches
 * no row gives false.
 */
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models.MasterModels;

public class PayModeRepository : MasterBase, IMasterRepository<PaymentMode>
{
    public PayModeRepository(ITenantContext tenantContext) : base(tenantContext) { }

    // Get all payment modes for the current tenant
    public async Task<IEnumerable<PaymentMode>> GetAllAsync()
    {
        SqlQuery = @"
SELECT `Id`, `ModeName`, `DefAccId`, `Active`
FROM `TblPaymentMode`
ORDER BY `ModeName` ASC;";
        return await GetDataListAsync<PaymentMode>(SqlQuery);

    }

    // Get a specific payment mode by its ID
    public async Task<PaymentMode?> GetByIdAsync(int id)
    {
        SqlQuery = @"
SELECT `Id`, `ModeName`, `DefAccId`, `Active`
FROM `TblPaymentMode`
WHERE `Id` = @Id;";
        return await GetDataSingleAsync<PaymentMode>(SqlQuery, new { Id = id });
    }

    // Add a new payment mode
    public async Task<bool> AddAsync(PaymentMode model)
    {
        // Validation must run before SqlQuery is set here, because it overwrites that same field
        // with its own count queries.
        await ValidateAndOptimizeModelAsync(model);
        SqlQuery = @"
INSERT INTO `TblPaymentMode` (`ModeName`, `DefAccId`, `Active`)
VALUES (@ModeName, @DefAccId, @Active);";
        return await ExecuteAsync(SqlQuery, new
        {
            model.ModeName,
            model.DefAccId,
            model.Active
        }) > 0;
    }

    // Update an existing payment mode
    public async Task<bool> UpdateAsync(PaymentMode model)
    {
        await ValidateAndOptimizeModelAsync(model);

        SqlQuery = @"
UPDATE `TblPaymentMode`
SET `ModeName` = @ModeName,
    `DefAccId` = @DefAccId,
    `Active` = @Active
WHERE `Id` = @Id;";
        // Binds Id as well as the edited columns, so if no row has that Id nothing is updated and
        // the method returns false.
        return await ExecuteAsync(SqlQuery, new
        {
            model.Id,
            model.ModeName,
            model.DefAccId,
            model.Active
        }) > 0;
    }

    // Hard delete a payment mode by ID
    public async Task<bool> DeleteAsync(int id)
    {
        SqlQuery = "DELETE FROM `TblPaymentMode` WHERE `Id` = @Id;";
        return await ExecuteAsync(SqlQuery, new { Id = id }) > 0;
    }

    // Toggle a payment mode's active status by its ID
    public async Task<bool> ToggleStatusAsync(int id, bool isActive)
    {
        SqlQuery = @"
UPDATE `TblPaymentMode`
SET `Active` = @Active
WHERE `Id` = @Id;";
        // Active is sent as 1 or 0, the same values GetActiveAsync filters on.
        return await ExecuteAsync(SqlQuery, new { Id = id, Active = isActive ? 1 : 0 }) > 0;
    }

    public async Task<bool> ValidateAndOptimizeModelAsync(PaymentMode model)
    {
        // Trims the name in place, so the caller's model keeps the cleaned value; " Cash " becomes
        // "Cash", and null becomes empty and is then rejected.
        model.ModeName = model.ModeName?.Trim() ?? string.Empty;

        if (string.IsNullOrWhiteSpace(model.ModeName))
        {
            throw new InvalidOperationException("Payment mode name is required.");
        }

        if (model.DefAccId <= 0)
        {
            throw new InvalidOperationException("A default account must be selected.");
        }

        // Excluding the model's own Id lets an update keep its current name, while an insert whose
        // Id matches no row counts every row with that name.
        SqlQuery = @"
SELECT COUNT(*) FROM `TblPaymentMode`
WHERE `ModeName` = @ModeName AND `Id` <> @Id;";
        var duplicateCount = await ExecuteScalarAsync<int>(SqlQuery, new { model.ModeName, model.Id });
        if (duplicateCount > 0)
        {
            throw new InvalidOperationException($"A payment mode named '{model.ModeName}' already exists.");
        }

        // Checks that the referenced account row exists, because DefAccId > 0 alone does not prove
        // it.
        SqlQuery = "SELECT COUNT(*) FROM `TblAccount` WHERE `Id` = @DefAccId;";
        var accountCount = await ExecuteScalarAsync<int>(SqlQuery, new { model.DefAccId });
        if (accountCount == 0)
        {
            throw new InvalidOperationException("The selected default account does not exist.");
        }

        return true;
    }


    // Get only the active payment modes
    public async Task<IEnumerable<PaymentMode>> GetActiveAsync()
    {
        // Same columns and ordering as GetAllAsync, limited to rows stored with Active = 1.
        SqlQuery = @"
SELECT `Id`, `ModeName`, `DefAccId`, `Active`
FROM `TblPaymentMode`
WHERE `Active` = 1
ORDER BY `ModeName` ASC;";
        return await GetDataListAsync<PaymentMode>(SqlQuery);
    }


}
