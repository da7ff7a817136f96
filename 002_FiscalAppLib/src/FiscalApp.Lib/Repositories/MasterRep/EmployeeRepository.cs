/*
 * Manages employee records. It offers reads (all, active, active salesmen, by Id, and a text
 * search), writes that validate the model first, and deletes that also remove related document
 * rows. Activating an employee, either through UpdateAsync with IsActive set or through
 * ToggleStatusAsync, first calls SubscriptionLimitGuard.EnsureEmployeeSlotAsync on a separate
 * connection with the tenant's MaxEmployeeLimit and the employee's Id; the write runs only if that
 * call returns. Validation derives IsSalesMan from EmployeeType, so the IsSalesMan filters reflect
 * the type saved through Add and Update.
 */
using Dapper;
using System.Threading.Tasks;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models;
using FiscalApp.Models.MasterModels;
using global::MySqlConnector;

namespace FiscalApp.Lib.Repositories.MasterRep;

public class EmployeeRepository : MasterBase, IEmployeeRepository, IMasterRepository<Employee>
{
    public EmployeeRepository(ITenantContext tenantContext)
        : base(tenantContext)
    {
    }

    public async Task<IEnumerable<Employee>> GetAllAsync()
    {
        SqlQuery = @"
SELECT `Id`, `Name`, `Code`, `Email`, `PhoneNo`, `EmployeeType`, `IsSalesMan`, `IsActive`, `Note`
FROM `TblEmployee`
ORDER BY `Name` ASC;";

        return await GetDataListAsync<Employee>(SqlQuery);
    }

    public async Task<IEnumerable<Employee>> GetActiveAsync()
    {
        SqlQuery = @"
SELECT `Id`, `Name`, `Code`, `Email`, `PhoneNo`, `EmployeeType`, `IsSalesMan`, `IsActive`, `Note`
FROM `TblEmployee`
WHERE `IsActive` = 1
ORDER BY `Name` ASC;";

        return await GetDataListAsync<Employee>(SqlQuery);
    }

    /// <summary>
    /// Filters on the IsSalesMan column, which ValidateAndOptimizeModelAsync sets to true only when
    /// EmployeeType is Sales.
    /// </summary>
    public async Task<IEnumerable<Employee>> GetActiveSalesMenAsync()
    {
        SqlQuery = @"
SELECT `Id`, `Name`, `Code`, `Email`, `PhoneNo`, `EmployeeType`, `IsSalesMan`, `IsActive`, `Note`
FROM `TblEmployee`
WHERE `IsActive` = 1 AND `IsSalesMan` = 1
ORDER BY `Name` ASC;";

        return await GetDataListAsync<Employee>(SqlQuery);
    }

    public async Task<Employee?> GetByIdAsync(int id)
    {
        SqlQuery = @"
SELECT `Id`, `Name`, `Code`, `Email`, `PhoneNo`, `EmployeeType`, `IsSalesMan`, `IsActive`, `Note`
FROM `TblEmployee`
WHERE `Id` = @Id;";

        return await GetDataSingleAsync<Employee>(SqlQuery, new { Id = id });
    }

    public async Task<bool> AddAsync(Employee model)
    {
        // The INSERT also binds UserIdAdd from the model, so the caller supplies it on the model
        // along with the employee fields.
        await ValidateAndOptimizeModelAsync(model);

        SqlQuery = @"
INSERT INTO `TblEmployee` (`Name`, `Code`, `Email`, `PhoneNo`, `EmployeeType`, `IsSalesMan`, `IsActive`, `Note`,UserIdAdd )
VALUES (@Name, @Code, @Email, @PhoneNo, @EmployeeType, @IsSalesMan, @IsActive, @Note,@UserIdAdd );";

        var rows = await ExecuteAsync(SqlQuery, model);
        return rows > 0;
    }

    public async Task<bool> UpdateAsync(Employee model)
    {
        await ValidateAndOptimizeModelAsync(model);

        // Only matters when this save would flip the employee ACTIVE (deactivating or editing
        // an already-inactive one never takes a slot away). When ticked active you can be
        // taking a NEW slot, same as ToggleStatusAsync below.
        if (model.IsActive)
        {
            // The using declaration disposes this connection when the if block ends, so it is
            // closed before the UPDATE runs through the base helper.
            using var cnSlot = DapperConnection();
            await FiscalApp.Lib.Helpers.SubscriptionLimitGuard
                .EnsureEmployeeSlotAsync(cnSlot, null, tenantContext.MaxEmployeeLimit, model.Id);
        }

        // Writes UserIdModify from the model. IsSalesMan here is the value validation derived, not
        // whatever the caller passed in.
        SqlQuery = @"
UPDATE `TblEmployee`
SET `Name` = @Name, `Code` = @Code, `Email` = @Email, `PhoneNo` = @PhoneNo, `EmployeeType` = @EmployeeType,
    `IsSalesMan` = @IsSalesMan, `IsActive` = @IsActive, `Note` = @Note,UserIdModify =@UserIdModify 
WHERE `Id` = @Id;";

        var rows = await ExecuteAsync(SqlQuery, model);
        return rows > 0;
    }

    public async Task<bool> DeleteAsync(int id)
    {
        SqlQuery = "DELETE FROM `TblEmployee` WHERE `Id` = @Id;";

        var rows = await ExecuteAsync(SqlQuery, new { Id = id });

        // An employee can have a photo saved against their own row.
        if (rows > 0)
        {
            // Runs only when the employee row was removed, and its outcome does not change the
            // return value. For example, deleting Id 12 clears document rows with RefTrId 12 and a
            // RefType of Employee or EmployeePhoto.
            SqlQuery = "DELETE FROM `TblTransactionDocument` WHERE `RefType` IN ('Employee', 'EmployeePhoto') AND `RefTrId` = @Id;";
            await ExecuteAsync(SqlQuery, new { Id = id });
        }

        return rows > 0;
    }

    public async Task<bool> ToggleStatusAsync(int id, bool isActive)
    {
        // Only matters when you are switching the employee ON - going off frees a slot, it never
        // takes one, so it is exempt.
        if (isActive)
        {
            // Uses the same guard as UpdateAsync, given the target Id directly because no model is
            // loaded here.
            using var cnSlot = DapperConnection();
            await FiscalApp.Lib.Helpers.SubscriptionLimitGuard
                .EnsureEmployeeSlotAsync(cnSlot, null, tenantContext.MaxEmployeeLimit, id);
        }

        SqlQuery = @"UPDATE `TblEmployee` SET `IsActive` = @IsActive WHERE `Id` = @Id;";
        var rows = await ExecuteAsync(SqlQuery, new { Id = id, IsActive = isActive ? 1 : 0 });
        return rows > 0;
    }

    public async Task<bool> ValidateAndOptimizeModelAsync(Employee model)
    {
        // A null name becomes an empty string, so the check below throws "Employee name is
        // required." instead of failing on null.
        model.Name = model.Name?.Trim() ?? string.Empty;

        if (string.IsNullOrWhiteSpace(model.Name))
        {
            throw new InvalidOperationException("Employee name is required.");
        }

        // An integer value outside the enum, such as one cast from unchecked input, is replaced
        // with EmployeeType.Employee rather than rejected.
        if (!Enum.IsDefined(typeof(EmployeeType), model.EmployeeType))
        {
            model.EmployeeType = EmployeeType.Employee;
        }

        // Back-compatible mirror so legacy readers still see the sales flag.
        model.IsSalesMan = model.EmployeeType == EmployeeType.Sales;

        // Blank emails skip the uniqueness check, so any number of employees may have no email.
        // The comparison uses the email as given, without trimming.
        if (!string.IsNullOrWhiteSpace(model.Email))
        {
            SqlQuery = @"SELECT COUNT(*) FROM `TblEmployee` WHERE `Email` = @Email AND `Id` <> @Id;";
            var duplicateEmailFound = await ExecuteScalarAsync<int>(SqlQuery, new { Email = model.Email, Id = model.Id });
            if (duplicateEmailFound > 0)
            {
                throw new InvalidOperationException($"An employee with email '{model.Email}' already exists.");
            }
        }

        return true;
    }

    #region EmployeeSearch
    /// <summary>
    /// Both branches return only active employees and add the IsSalesMan = 1 filter when
    /// SalesmanOnly is set. Only fixed SQL fragments are interpolated into the SQL; the search text
    /// and the limit travel as parameters.
    /// </summary>
    public async Task<IEnumerable<Employee>> SearchAsync(string searchQuery, bool SalesmanOnly, int limit)
    {
        // Empty/no query → return the most recent employees, limited
        if (string.IsNullOrWhiteSpace(searchQuery))
        {
            var sql = $@"
                SELECT *
                FROM TblEmployee
                WHERE IsActive = 1 { (SalesmanOnly ? " AND IsSalesMan=1 " : "") }
                ORDER BY Id DESC
                LIMIT @Limit;";

            return await GetDataListAsync<Employee>(sql, new
            {
                Limit = limit
            });
        }

      
        // Otherwise do normal search
        string likeText = $"%{searchQuery}%";

        var sqlWithSearch = $@"
            SELECT *
            FROM TblEmployee
            WHERE IsActive = 1 { (SalesmanOnly ? " AND IsSalesMan=1 " : "") }              
              AND (Code  LIKE @SearchText 
                    OR Name  LIKE @SearchText 
                    OR Email LIKE @SearchText                    
                    OR PhoneNo LIKE @SearchText)
            ORDER BY Name  ASC
            LIMIT @Limit;";

        return await GetDataListAsync<Employee>(sqlWithSearch, new
        {
            SearchText = likeText,
            Limit = limit
        });
    }
    #endregion
}
