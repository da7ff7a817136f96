/*
 * Manages the HR setup data that payroll reads: departments and job titles, pay components, social
 * insurance rates, the single payroll settings row and public holidays. Each save method trims and
 * validates its input, throws InvalidOperationException with a user-facing message when a rule
 * fails, checks for duplicates, then inserts (returning LAST_INSERT_ID) when Id is 0 or updates
 * and returns the existing Id. Deletes of lists and components are refused while TblEmployeeHr or
 * TblEmployeePay rows still refer to the record. All SQL runs through the tenant-aware helpers
 * inherited from MasterBase.
 */
using Dapper;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models.HrModels;

namespace FiscalApp.Lib.Repositories.HrRepo;

/// <inheritdoc cref="IHrSetupRepository"/>
public class HrSetupRepository : MasterBase, IHrSetupRepository
{
    public HrSetupRepository(ITenantContext tenantContext) : base(tenantContext) { }

    #region Lists

    /// <summary>
    /// Maps a list kind to its table, the matching foreign-key column in TblEmployeeHr, and the
    /// noun used in messages. Any other kind throws before SQL is built, so the table and column
    /// names spliced into the queries below come only from this switch.
    /// </summary>
    private static (string table, string fkColumn, string label) ListTable(string kind) => kind switch
    {
        "departments" => ("TblDepartment", "DepartmentId", "department"),
        "designations" => ("TblDesignation", "DesignationId", "job title"),
        _ => throw new InvalidOperationException("Unknown list.")
    };

    public async Task<List<HrListItem>> GetListAsync(string kind, bool activeOnly)
    {
        var (table, fk, _) = ListTable(kind);
        // EmployeeCount is a correlated count of TblEmployeeHr rows pointing at each item. With
        // activeOnly false the WHERE clause is an empty string and every row is returned, sorted
        // by name.
        return (await GetDataListAsync<HrListItem>($@"
SELECT t.`Id`, t.`Name`, t.`RegionalName`, t.`IsActive`,
       (SELECT COUNT(*) FROM `TblEmployeeHr` h WHERE h.`{fk}` = t.`Id`) AS EmployeeCount
FROM `{table}` t {(activeOnly ? "WHERE t.`IsActive` = 1" : "")}
ORDER BY t.`Name`;"))!.ToList();
    }

    public async Task<int> SaveListItemAsync(string kind, HrListItem item)
    {
        var (table, _, label) = ListTable(kind);
        // A null name becomes an empty string, so the length check below also catches a missing
        // name.
        item.Name = item.Name?.Trim() ?? "";
        if (item.Name.Length == 0)
            throw new InvalidOperationException($"Enter the {label}'s name.");

        // Excluding the item's own Id lets a record be saved again under its unchanged name; any
        // other row with the same name blocks the save.
        if (await ExecuteScalarAsync<int>($"SELECT COUNT(*) FROM `{table}` WHERE `Name` = @Name AND `Id` <> @Id;", new { item.Name, item.Id }) > 0)
            throw new InvalidOperationException($"There is already a {label} called {item.Name}.");

        if (item.Id == 0)
            return await ExecuteScalarAsync<int>($@"
INSERT INTO `{table}` (`Name`, `RegionalName`, `IsActive`) VALUES (@Name, @RegionalName, @IsActive);
SELECT LAST_INSERT_ID();", new { item.Name, RegionalName = NullIfEmpty(item.RegionalName), item.IsActive });

        await ExecuteAsync($"UPDATE `{table}` SET `Name` = @Name, `RegionalName` = @RegionalName, `IsActive` = @IsActive WHERE `Id` = @Id;",
            new { item.Name, RegionalName = NullIfEmpty(item.RegionalName), item.IsActive, item.Id });
        return item.Id;
    }

    public async Task DeleteListItemAsync(string kind, int id)
    {
        var (table, fk, label) = ListTable(kind);
        // An item still referenced by any employee can't be deleted; the message points the user
        // to deactivating it instead.
        if (await ExecuteScalarAsync<int>($"SELECT COUNT(*) FROM `TblEmployeeHr` WHERE `{fk}` = @Id;", new { Id = id }) > 0)
            throw new InvalidOperationException($"Employees have this {label}. Move them first, or switch it off.");

        await ExecuteAsync($"DELETE FROM `{table}` WHERE `Id` = @Id;", new { Id = id });
    }

    /// <summary>
    /// Blank or whitespace-only text is stored as NULL; any other text is trimmed, so "  Sales "
    /// becomes "Sales".
    /// </summary>
    private static string? NullIfEmpty(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    #endregion

    #region Pay components

    public async Task<List<PayComponent>> GetComponentsAsync(bool activeOnly)
    {
        // InUse is true once any TblEmployeePay row uses the component. The LEFT JOIN keeps
        // components whose account is missing, leaving AccName null. Rows are grouped by Kind,
        // then SortOrder, then Name.
        return (await GetDataListAsync<PayComponent>($@"
SELECT c.*, a.`AccName`,
       EXISTS (SELECT 1 FROM `TblEmployeePay` p WHERE p.`ComponentId` = c.`Id`) AS InUse
FROM `TblPayComponent` c
LEFT JOIN `TblAccount` a ON a.`Id` = c.`AccId`
{(activeOnly ? "WHERE c.`IsActive` = 1" : "")}
ORDER BY c.`Kind`, c.`SortOrder`, c.`Name`;"))!.ToList();
    }

    public async Task<int> SaveComponentAsync(PayComponent c)
    {
        // The code is normalised before validation, so " pay-allow " is stored as "PAY-ALLOW",
        // which passes the letters, digits, '-' and '_' rule below.
        c.Code = (c.Code ?? "").Trim().ToUpperInvariant();
        c.Name = c.Name?.Trim() ?? "";
        if (c.Code.Length == 0 || c.Code.Length > 20 || c.Code.Any(ch => !char.IsLetterOrDigit(ch) && ch != '-' && ch != '_'))
            throw new InvalidOperationException("Enter a code of up to 20 letters or digits.");
        if (c.Name.Length == 0)
            throw new InvalidOperationException("Enter the component's name.");
        if (!Enum.IsDefined(c.Kind) || !Enum.IsDefined(c.CalcType))
            throw new InvalidOperationException("Choose the kind and how it is worked out.");
        // A percent component needs a Percent greater than 0 and at most 1000; every other
        // calculation type has Percent cleared so no stale value is stored.
        if (c.CalcType == PayCalcType.Percent && (c.Percent is null or <= 0 or > 1000))
            throw new InvalidOperationException("Enter the percentage of the basic salary.");
        if (c.CalcType != PayCalcType.Percent) c.Percent = null;
        // Null or non-positive AccId is rejected; the message depends on Kind because earnings
        // post to an expense account and deductions are credited to an account.
        if (c.AccId is null or <= 0)
            throw new InvalidOperationException(c.Kind == PayComponentKind.Earning
                ? "Choose the expense account the component posts to."
                : "Choose the account the deduction is credited to.");

        if (await ExecuteScalarAsync<int>("SELECT COUNT(*) FROM `TblPayComponent` WHERE `Code` = @Code AND `Id` <> @Id;", new { c.Code, c.Id }) > 0)
            throw new InvalidOperationException($"Another component has the code {c.Code}.");

        if (c.Id > 0)
        {
            // A built-in component keeps its role, kind and calculation.
            var existing = await GetDataSingleAsync<PayComponent>("SELECT * FROM `TblPayComponent` WHERE `Id` = @Id;", new { c.Id })
                ?? throw new InvalidOperationException("The component was not found.");
            // For a component with a system role, the stored role, kind, calculation type and
            // percent overwrite whatever the caller sent, so only the remaining fields can be
            // changed. Of these roles, only BasicSalary is also blocked from being deactivated.
            if (existing.SystemRole != PayComponentRole.None)
            {
                c.SystemRole = existing.SystemRole;
                c.Kind = existing.Kind; c.CalcType = existing.CalcType; c.Percent = existing.Percent;
                if (!c.IsActive && existing.SystemRole == PayComponentRole.BasicSalary)
                    throw new InvalidOperationException("The basic salary can't be switched off.");
            }
            else if (c.Kind != existing.Kind && await ExecuteScalarAsync<int>("SELECT COUNT(*) FROM `TblEmployeePay` WHERE `ComponentId` = @Id;", new { c.Id }) > 0)
            {
                throw new InvalidOperationException("Employees are paid this component, so it can't change between earning and deduction.");
            }

            // SystemRole is not in the SET list, so an update never changes a component's role.
            await ExecuteAsync(@"
UPDATE `TblPayComponent` SET `Code` = @Code, `Name` = @Name, `RegionalName` = @RegionalName, `Kind` = @Kind, `CalcType` = @CalcType,
    `Percent` = @Percent, `InSocialInsuranceWage` = @InSocialInsuranceWage, `InEndOfServiceWage` = @InEndOfServiceWage,
    `InLeaveWage` = @InLeaveWage, `ProratedByDays` = @ProratedByDays, `IsVariablePay` = @IsVariablePay, `AccId` = @AccId,
    `SortOrder` = @SortOrder, `IsActive` = @IsActive
WHERE `Id` = @Id;", Params(c));
            return c.Id;
        }

        // New components are always custom: the role is reset here and the INSERT writes a literal
        // 0 for SystemRole.
        c.SystemRole = PayComponentRole.None;
        return await ExecuteScalarAsync<int>(@"
INSERT INTO `TblPayComponent` (`Code`, `Name`, `RegionalName`, `Kind`, `CalcType`, `Percent`, `SystemRole`, `InSocialInsuranceWage`,
    `InEndOfServiceWage`, `InLeaveWage`, `ProratedByDays`, `IsVariablePay`, `AccId`, `SortOrder`, `IsActive`)
VALUES (@Code, @Name, @RegionalName, @Kind, @CalcType, @Percent, 0, @InSocialInsuranceWage,
    @InEndOfServiceWage, @InLeaveWage, @ProratedByDays, @IsVariablePay, @AccId, @SortOrder, @IsActive);
SELECT LAST_INSERT_ID();", Params(c));
    }

    /// <summary>
    /// Shared parameter object for the insert and update. Enums are cast to int for the columns,
    /// and RegionalName goes through NullIfEmpty.
    /// </summary>
    private static object Params(PayComponent c) => new
    {
        c.Id, c.Code, c.Name, RegionalName = NullIfEmpty(c.RegionalName), Kind = (int)c.Kind, CalcType = (int)c.CalcType, c.Percent,
        c.InSocialInsuranceWage, c.InEndOfServiceWage, c.InLeaveWage, c.ProratedByDays, c.IsVariablePay, c.AccId, c.SortOrder, c.IsActive
    };

    public async Task DeleteComponentAsync(int id)
    {
        var c = await GetDataSingleAsync<PayComponent>("SELECT * FROM `TblPayComponent` WHERE `Id` = @Id;", new { Id = id });
        if (c is null) throw new InvalidOperationException("The component was not found.");
        // Components with a system role can never be deleted, and custom ones only when no
        // employee pay rows reference them.
        if (c.SystemRole != PayComponentRole.None)
            throw new InvalidOperationException("Fiscal's standard components can't be deleted; switch it off instead.");
        if (await ExecuteScalarAsync<int>("SELECT COUNT(*) FROM `TblEmployeePay` WHERE `ComponentId` = @Id;", new { Id = id }) > 0)
            throw new InvalidOperationException("Employees are paid this component; switch it off instead.");

        await ExecuteAsync("DELETE FROM `TblPayComponent` WHERE `Id` = @Id;", new { Id = id });
    }

    #endregion

    #region Rates

    public async Task<List<SocialInsuranceRate>> GetRatesAsync()
    {
        // Sorted by Scheme, Part and EffectiveFrom, so the rates of one part appear in date order.
        return (await GetDataListAsync<SocialInsuranceRate>(
            "SELECT * FROM `TblSocialInsuranceRate` ORDER BY `Scheme`, `Part`, `EffectiveFrom`;"))!.ToList();
    }

    public async Task<int> SaveRateAsync(SocialInsuranceRate r)
    {
        r.Part = r.Part?.Trim() ?? "";
        // None counts as no selection, and values outside the enum are rejected as well.
        if (r.Scheme == SocialInsuranceScheme.None || !Enum.IsDefined(r.Scheme))
            throw new InvalidOperationException("Choose the scheme.");
        if (r.Part.Length == 0)
            throw new InvalidOperationException("Enter the part, e.g. Annuities or Pension.");
        // Rates are percentages: the employee rate must be 0 to 50, while the employer rate may go
        // down to -50.
        if (r.EmployeeRate < 0 || r.EmployeeRate > 50 || r.EmployerRate < -50 || r.EmployerRate > 50)
            throw new InvalidOperationException("Enter rates as percentages, e.g. 9.75.");
        // Zero or negative caps and thresholds become null; a null value already fails the pattern
        // and stays null.
        if (r.WageCap is <= 0) r.WageCap = null;
        if (r.AppliesBelowWage is <= 0) r.AppliesBelowWage = null;

        // One rate per scheme, part and start date. EffectiveFrom is cut to its date, so 9:30 on a
        // day clashes with midnight on the same day.
        if (await ExecuteScalarAsync<int>(@"
SELECT COUNT(*) FROM `TblSocialInsuranceRate` WHERE `Scheme` = @Scheme AND `Part` = @Part AND `EffectiveFrom` = @EffectiveFrom AND `Id` <> @Id;",
            new { Scheme = (int)r.Scheme, r.Part, EffectiveFrom = r.EffectiveFrom.Date, r.Id }) > 0)
            throw new InvalidOperationException("This part already has a rate from that date.");

        var p = new { r.Id, Scheme = (int)r.Scheme, r.Part, EffectiveFrom = r.EffectiveFrom.Date, r.EmployeeRate, r.EmployerRate, r.WageCap, r.AppliesBelowWage };
        if (r.Id == 0)
            return await ExecuteScalarAsync<int>(@"
INSERT INTO `TblSocialInsuranceRate` (`Scheme`, `Part`, `EffectiveFrom`, `EmployeeRate`, `EmployerRate`, `WageCap`, `AppliesBelowWage`)
VALUES (@Scheme, @Part, @EffectiveFrom, @EmployeeRate, @EmployerRate, @WageCap, @AppliesBelowWage);
SELECT LAST_INSERT_ID();", p);

        await ExecuteAsync(@"
UPDATE `TblSocialInsuranceRate` SET `Scheme` = @Scheme, `Part` = @Part, `EffectiveFrom` = @EffectiveFrom, `EmployeeRate` = @EmployeeRate,
    `EmployerRate` = @EmployerRate, `WageCap` = @WageCap, `AppliesBelowWage` = @AppliesBelowWage
WHERE `Id` = @Id;", p);
        return r.Id;
    }

    public async Task DeleteRateAsync(int id)
    {
        // Deletes by id; an id with no row changes nothing.
        await ExecuteAsync("DELETE FROM `TblSocialInsuranceRate` WHERE `Id` = @Id;", new { Id = id });
    }

    #endregion

    #region Settings and holidays

    /// <summary>
    /// INSERT IGNORE creates row 1 on first use and does nothing once it exists. The three account
    /// names are joined in for display, and a fresh PayrollSetting is returned if the read still
    /// finds nothing.
    /// </summary>
    public async Task<PayrollSetting> GetSettingAsync()
    {
        // Make sure the single settings row exists.
        await ExecuteAsync("INSERT IGNORE INTO `TblPayrollSetting` (`Id`) VALUES (1);");
        return await GetDataSingleAsync<PayrollSetting>(@"
SELECT s.*, sp.`AccName` AS AccSalariesPayableName, ip.`AccName` AS AccSocialInsurancePayableName, ie.`AccName` AS AccSocialInsuranceExpenseName
FROM `TblPayrollSetting` s
LEFT JOIN `TblAccount` sp ON sp.`Id` = s.`AccIdSalariesPayable`
LEFT JOIN `TblAccount` ip ON ip.`Id` = s.`AccIdSocialInsurancePayable`
LEFT JOIN `TblAccount` ie ON ie.`Id` = s.`AccIdSocialInsuranceExpense`
WHERE s.`Id` = 1;") ?? new PayrollSetting();
    }

    public async Task SaveSettingAsync(PayrollSetting s)
    {
        // `is not > 0` rejects both null and non-positive account ids.
        if (s.AccIdSalariesPayable is not > 0 || s.AccIdSocialInsurancePayable is not > 0 || s.AccIdSocialInsuranceExpense is not > 0)
            throw new InvalidOperationException("Choose the salaries payable, social insurance payable and social insurance expense accounts.");
        // Any DayBasis other than 1 or 2 is quietly reset to 1 rather than rejected.
        if (s.DayBasis is not 1 and not 2)
            s.DayBasis = 1;
        if (s.WorkEnd <= s.WorkStart)
            throw new InvalidOperationException("The working day must end after it starts.");
        // The break must be shorter than the working day: with 09:00 to 17:00 (480 minutes), a
        // 60-minute break passes but a 480-minute break is rejected.
        if (s.BreakMinutes < 0 || s.BreakMinutes >= (s.WorkEnd - s.WorkStart).TotalMinutes)
            throw new InvalidOperationException("The break must be shorter than the working day.");
        if (s.LateGraceMinutes is < 0 or > 240)
            throw new InvalidOperationException("The late grace period must be between 0 and 240 minutes.");
        if (s.OvertimeRate is < 1 or > 5 || s.OvertimeRateRestDay is < 1 or > 5)
            throw new InvalidOperationException("Overtime rates must be between 1 and 5 times the hourly rate.");
        // The weekend is stored as sorted numbers joined by commas, so values 6 and 5 become
        // "5,6".
        s.WeekendDays = string.Join(",", s.Weekend.Select(d => (int)d).OrderBy(d => d));
        if (s.Weekend.Count > 3)
            throw new InvalidOperationException("Choose at most three weekend days.");

        s.EmployerMolId = NullIfEmpty(s.EmployerMolId);
        // After blanks become null, a present ID must be all digits and at most 13 characters
        // long.
        if (s.EmployerMolId is not null && (s.EmployerMolId.Length > 13 || !s.EmployerMolId.All(char.IsDigit)))
            throw new InvalidOperationException("The MOHRE establishment ID has up to 13 digits.");
        s.EmployerBankRoutingCode = NullIfEmpty(s.EmployerBankRoutingCode);
        s.GosiEstablishmentNo = NullIfEmpty(s.GosiEstablishmentNo);

        // Ensures row 1 exists so the UPDATE has a row to change even if GetSettingAsync was never
        // called.
        await ExecuteAsync("INSERT IGNORE INTO `TblPayrollSetting` (`Id`) VALUES (1);");
        await ExecuteAsync(@"
UPDATE `TblPayrollSetting` SET
    `AccIdSalariesPayable` = @AccIdSalariesPayable, `AccIdSocialInsurancePayable` = @AccIdSocialInsurancePayable,
    `AccIdSocialInsuranceExpense` = @AccIdSocialInsuranceExpense, `DayBasis` = @DayBasis, `WorkStart` = @WorkStart, `WorkEnd` = @WorkEnd,
    `BreakMinutes` = @BreakMinutes, `WeekendDays` = @WeekendDays, `LateGraceMinutes` = @LateGraceMinutes, `OvertimeRate` = @OvertimeRate,
    `OvertimeRateRestDay` = @OvertimeRateRestDay, `OvertimeFromAttendance` = @OvertimeFromAttendance, `AbsenceFromAttendance` = @AbsenceFromAttendance,
    `EmployerMolId` = @EmployerMolId, `EmployerBankRoutingCode` = @EmployerBankRoutingCode, `GosiEstablishmentNo` = @GosiEstablishmentNo
WHERE `Id` = 1;", s);
    }

    public async Task<List<PublicHoliday>> GetHolidaysAsync(int year)
    {
        // Only holidays whose date falls in the given calendar year are returned, earliest first.
        return (await GetDataListAsync<PublicHoliday>(
            "SELECT * FROM `TblPublicHoliday` WHERE YEAR(`HolidayDate`) = @Year ORDER BY `HolidayDate`;", new { Year = year }))!.ToList();
    }

    public async Task<int> SaveHolidayAsync(PublicHoliday h)
    {
        h.Name = h.Name?.Trim() ?? "";
        if (h.Name.Length == 0)
            throw new InvalidOperationException("Enter the holiday's name.");
        // Only one holiday per calendar date; the date is compared without its time part.
        if (await ExecuteScalarAsync<int>("SELECT COUNT(*) FROM `TblPublicHoliday` WHERE `HolidayDate` = @Date AND `Id` <> @Id;",
            new { Date = h.HolidayDate.Date, h.Id }) > 0)
            throw new InvalidOperationException("That date is already a holiday.");

        var p = new { h.Id, HolidayDate = h.HolidayDate.Date, h.Name, RegionalName = NullIfEmpty(h.RegionalName) };
        if (h.Id == 0)
            return await ExecuteScalarAsync<int>(@"
INSERT INTO `TblPublicHoliday` (`HolidayDate`, `Name`, `RegionalName`) VALUES (@HolidayDate, @Name, @RegionalName);
SELECT LAST_INSERT_ID();", p);

        await ExecuteAsync("UPDATE `TblPublicHoliday` SET `HolidayDate` = @HolidayDate, `Name` = @Name, `RegionalName` = @RegionalName WHERE `Id` = @Id;", p);
        return h.Id;
    }

    /// <summary>
    /// Holidays carry no references checked here, so the row is deleted directly; an unknown id
    /// changes nothing.
    /// </summary>
    public async Task DeleteHolidayAsync(int id)
    {
        await ExecuteAsync("DELETE FROM `TblPublicHoliday` WHERE `Id` = @Id;", new { Id = id });
    }

    #endregion
}
