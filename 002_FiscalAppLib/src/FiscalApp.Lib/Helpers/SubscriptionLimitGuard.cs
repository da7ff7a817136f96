/*
 * Caps active vans and counted HR employees by running COUNT queries through Dapper on the
 * caller's connection and transaction, and throws InvalidOperationException when a save would pass
 * the limit. A negative limit turns the check off. A record that already holds a slot always
 * passes, even when the cap is already exceeded.
 */
using System.Data;
using Dapper;

namespace FiscalApp.Lib.Helpers;
public static class SubscriptionLimitGuard
{
    /// <summary>Counts only HR employees that are active (<c>TblEmployee.IsActive</c> = 1).</summary>
    private const string CountedEmployeesSql = @"
SELECT COUNT(*) FROM `TblEmployeeHr` h INNER JOIN `TblEmployee` e ON e.`Id` = h.`EmployeeId`
WHERE e.`IsActive` = 1 AND (h.`LeftDate` IS NULL OR h.`LeftDate` >= CURDATE())";

    public static async Task EnsureVanSlotAsync(IDbConnection cn, IDbTransaction? transaction, int limit, int vanId)
    {
        if (limit < 0)
        {
            return;
        }

        const string activeSql = "SELECT COUNT(*) FROM `TblVan` WHERE `IsActive` = 1 AND `Id` <> @Id;";
        int activeOthers = await cn.ExecuteScalarAsync<int>(activeSql, new { Id = vanId }, transaction);
        // A van with a positive id that is already active keeps its slot. A new van (id 0 or less)
        // or an inactive one must find a free slot.
        bool allowSlotForExisting = vanId > 0 && await cn.ExecuteScalarAsync<int>(@"SELECT COUNT(*) FROM `TblVan` WHERE `IsActive` = 1 AND `Id` = @Id;", new { Id = vanId }, transaction) > 0;
        // Example: with limit 3 and 3 other active vans, a new van throws, while editing an
        // already active van passes.
        if (!allowSlotForExisting && activeOthers >= limit)
        {
            throw new InvalidOperationException($"Your subscription allows {limit} active van(s). Contact support to add more vans.");
        }
    }

    public static async Task EnsureEmployeeSlotAsync(
        IDbConnection cn,
        IDbTransaction? transaction,
        int limit,
        int employeeId,
        bool? willCount = null)
    {
        if (limit < 0)
        {
            return;
        }

        if (!willCount.HasValue)
        {
            // When the caller does not say, the employee counts only if it has an HR row that has
            // not yet left. A new employee (id 0) therefore returns without any check.
            willCount = employeeId > 0 && await cn.ExecuteScalarAsync<int>(@"SELECT COUNT(*) FROM `TblEmployeeHr` WHERE `EmployeeId` = @Id AND (`LeftDate` IS NULL OR `LeftDate` >= CURDATE());", new { Id = employeeId }, transaction) > 0;
        }

        if (!willCount.Value)
        {
            return;
        }

        // An employee who is already counted keeps their slot. Anyone else must fit among the
        // counted employees other than themselves.
        bool exempt = employeeId > 0 && await cn.ExecuteScalarAsync<int>(CountedEmployeesSql + " AND e.`Id` = @Id;", new { Id = employeeId }, transaction) > 0;
        if (exempt)
        {
            return;
        }

        int countedOthers = await cn.ExecuteScalarAsync<int>(CountedEmployeesSql + " AND e.`Id` <> @Id;", new { Id = employeeId }, transaction);
        if (countedOthers >= limit)
        {
            throw new InvalidOperationException($"Your subscription allows {limit} employee(s) in HR. Contact support to add more employees.");
        }
    }

    /// <summary>Counts active, currently employed-and-HR-active employees (terminated ones excluded).</summary>
    public static async Task<int> CountEmployeesAsync(IDbConnection cn) =>
        await cn.ExecuteScalarAsync<int>(@"
SELECT COUNT(*) FROM `TblEmployeeHr` h INNER JOIN `TblEmployee` e ON e.`Id` = h.`EmployeeId`
WHERE e.`IsActive` = 1 AND (h.`LeftDate` IS NULL OR h.`LeftDate` >= CURDATE());");
}
