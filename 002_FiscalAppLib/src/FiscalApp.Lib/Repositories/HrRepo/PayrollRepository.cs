/*
 * Manages monthly payroll runs for one branch, from drafting and calculating through approval,
 * journal posting, salary payments and cancellation, and builds the payslips, WPS file, bank sheet
 * and register export from the stored results. A run moves through the statuses Draft, Approved
 * and Posted, and may end as Cancelled; each changing method first loads the run through
 * LoadForChangeAsync, which checks the branch and the status. RecalculateRunAsync is the one place
 * that rebuilds employee rows and their lines: creating a run and editing an employee both end by
 * calling it, and it passes each employee through Calculate and then SaveEmployeeAsync. Posting
 * turns the stored lines into journal entries, and salary payments raise each employee's Paid
 * amount up to the Net. The payroll setting row with Id 1 supplies the accounts and calculation
 * options used throughout.
 */
using System.Data;
using Dapper;
using FiscalApp.Lib.Repositories.TransactionRep;
using FiscalApp.Models;
using FiscalApp.Models.HrModels;
using FiscalApp.Models.TransModels.FinancialModels;

namespace FiscalApp.Lib.Repositories.HrRepo;

/// <summary>
/// Runs its SQL through the helpers of TransactionRepoBase, and takes voucher numbering, rights
/// checks and journal posting from there as well; every public method is given the caller's allowed
/// branch ids and checks them itself.
/// </summary>
public class PayrollRepository : TransactionRepoBase, IPayrollRepository
{
    /// <summary>
    /// Used only by RecalculateRunAsync, before it reads the attendance days, when the settings
    /// take absence or overtime from attendance.
    /// </summary>
    private readonly IAttendanceRepository _attendance;
    /// <summary>
    /// Reference types stamped on journal entries. Posting and cancellation pass the same value
    /// together with the run or payment id.
    /// </summary>
    private const string RunRefType = "Payroll";
    private const string PaymentRefType = "SalaryPayment";
    public PayrollRepository(MultiTenancyRep.ITenantContext tenantContext, IAttendanceRepository attendance)
        : base(tenantContext) { _attendance = attendance; }

    private static List<int> OrNone(List<int> ids) => ids.Count == 0 ? [-1] : ids;

    #region Queries

    /// <summary>
    /// Only constant SQL fragments are spliced in for the optional year and branch filters (0 or
    /// less turns a filter off); the values themselves stay parameters. EmployeeCount is counted
    /// per run by the subquery, and the newest period comes first.
    /// </summary>
    public async Task<List<PayrollRun>> GetRunsAsync(PayrollRunFilter f, List<int> branchIds)
        => (await GetDataListAsync<PayrollRun>($"""
            SELECT r.*, b.`Name` AS BranchName, (SELECT COUNT(*) FROM `TblPayrollEmployee` pe WHERE pe.`RunId` = r.`Id`) AS EmployeeCount
            FROM `TblPayrollRun` r INNER JOIN `TblBranch` b ON b.`Id` = r.`BranchId`
            WHERE r.`BranchId` IN @BranchIds {(f.Year > 0 ? "AND r.`PeriodYear` = @Year" : "")} {(f.BranchId > 0 ? "AND r.`BranchId` = @BranchId" : "")}
            ORDER BY r.`PeriodYear` DESC, r.`PeriodMonth` DESC, b.`Name`;
            """, new { BranchIds = OrNone(branchIds), f.Year, f.BranchId })).ToList();

    /// <summary>
    /// Returns null when the id does not exist, but throws when the run belongs to a branch outside
    /// branchIds. It fills the employees, their lines and the salary payments with one query each
    /// and stitches them together in memory.
    /// </summary>
    public async Task<PayrollRun?> GetRunAsync(int id, List<int> branchIds)
    {
        var run = await GetDataSingleAsync<PayrollRun>("""
            SELECT r.*, b.`Name` AS BranchName FROM `TblPayrollRun` r INNER JOIN `TblBranch` b ON b.`Id` = r.`BranchId` WHERE r.`Id` = @Id;
            """, new { Id = id });
        if (run == null) return null;
        // The run is loaded before the branch check because the branch is only known from the run
        // row.
        if (!branchIds.Contains(run.BranchId)) throw new UnauthorizedAccessException("You don't have access to this payroll's branch.");
        // The two attendance flags are copied from the current settings onto the run. They are not
        // stored with the run, so they show today's settings, not the settings in force when the
        // run was calculated.
        var (absence, overtime) = await GetDataSingleAsync<(bool, bool)>(
            "SELECT `AbsenceFromAttendance`, `OvertimeFromAttendance` FROM `TblPayrollSetting` WHERE `Id` = 1;");
        run.AbsenceFromAttendance = absence;
        run.OvertimeFromAttendance = overtime;

        // The designation comes from the employee's HR record as it is now, while the department
        // is the one stored on the payroll row.
        run.Employees = (await GetDataListAsync<PayrollEmployee>("""
            SELECT pe.*, e.`Code` AS EmployeeCode, e.`Name` AS EmployeeName, d.`Name` AS DepartmentName, g.`Name` AS DesignationName, h.`AttendanceCode` IS NOT NULL AS HasAttendanceCode
            FROM `TblPayrollEmployee` pe INNER JOIN `TblEmployee` e ON e.`Id` = pe.`EmployeeId`
            LEFT JOIN `TblEmployeeHr` h ON h.`EmployeeId` = pe.`EmployeeId`
            LEFT JOIN `TblDepartment` d ON d.`Id` = pe.`DepartmentId` LEFT JOIN `TblDesignation` g ON g.`Id` = h.`DesignationId`
            WHERE pe.`RunId` = @Id ORDER BY e.`Name`;
            """, new { Id = id })).ToList();
        run.EmployeeCount = run.Employees.Count;
        // All lines of the run are fetched at once and grouped by payroll employee. Lines keep
        // their query order of LineType then Id.
        var lines = (await GetDataListAsync<PayrollLine>("""
            SELECT l.*, c.`RegionalName` FROM `TblPayrollLine` l INNER JOIN `TblPayrollEmployee` pe ON pe.`Id` = l.`PayrollEmployeeId`
            LEFT JOIN `TblPayComponent` c ON c.`Id` = l.`ComponentId`
            WHERE pe.`RunId` = @Id ORDER BY l.`LineType`, l.`Id`;
            """, new { Id = id })).ToLookup(l => l.PayrollEmployeeId);
        // A lookup returns an empty sequence for a missing key, so an employee with no lines gets
        // an empty list rather than null.
        foreach (var pe in run.Employees) pe.Lines = lines[pe.Id].ToList();

        // EmployeeCount here counts the detail rows of each payment, not the run's employees.
        run.Payments = (await GetDataListAsync<SalaryPayment>("""
            SELECT p.*, a.`AccName`, (SELECT COUNT(*) FROM `TblSalaryPaymentDetail` d WHERE d.`PaymentId` = p.`Id`) AS EmployeeCount
            FROM `TblSalaryPayment` p LEFT JOIN `TblAccount` a ON a.`Id` = p.`AccId` WHERE p.`RunId` = @Id ORDER BY p.`Id`;
            """, new { Id = id })).ToList();
        return run;
    }

    /// <summary>
    /// Loads a run for a change, inside the given transaction when there is one. It throws when the
    /// run is missing or in another branch. An empty allowed list accepts any status; every caller
    /// here passes at least one status.
    /// </summary>
    private async Task<PayrollRun> LoadForChangeAsync(IDbConnection cn, IDbTransaction? transaction, int id, List<int> branchIds, params PayrollRunStatus[] allowed)
    {
        var run = await cn.QueryFirstOrDefaultAsync<PayrollRun>("SELECT * FROM `TblPayrollRun` WHERE `Id` = @Id;", new { Id = id }, transaction)
                  ?? throw new InvalidOperationException("The payroll was not found.");
        if (!branchIds.Contains(run.BranchId)) throw new UnauthorizedAccessException("You don't have access to this payroll's branch.");
        // Example: ApproveAsync with approve=false passes only Approved, so a Draft run fails here
        // with the lowercased status name in the message.
        if (allowed.Length != 0 && !allowed.Contains(run.Status))
            throw new InvalidOperationException($"This payroll is {PayrollNames.StatusName(run.Status).ToLowerInvariant()}, so it can't be changed that way.");
        return run;
    }

    #endregion

    #region Create and calculate

    /// <summary>
    /// Inserts the run header in its own short transaction and then calls RecalculateRunAsync to
    /// fill in the employees. Because the insert is already committed, a failing recalculation
    /// leaves an empty Draft run behind.
    /// </summary>
    public async Task<int> CreateRunAsync(NewPayrollRunRequest request, int userId, List<int> branchIds)
    {
        await EnsureCreateRightAsync(userId, AppActivity.Payroll, "payrolls");
        // Also bounds the year to 2000–2100, so the DateTime below cannot get an out-of-range year
        // or month.
        if (request.PeriodMonth is < 1 or > 12 || request.PeriodYear is < 2000 or > 2100) throw new InvalidOperationException("Choose the month.");
        if (!branchIds.Contains(request.BranchId)) throw new UnauthorizedAccessException("You don't have access to that branch.");

        var start = new DateTime(request.PeriodYear, request.PeriodMonth, 1);
        // The period end is the last day of the month; for month 2 of a leap year, adding one
        // month and taking away one day gives day 29.
        var end = start.AddMonths(1).AddDays(-1);
        // With no posting date chosen, the period end is used. Either way the time part is
        // dropped.
        var posting = (request.PostingDate ?? end).Date;

        using var cn = DapperConnection();
        if (cn.State != ConnectionState.Open) cn.Open();
        // Only one run per branch and month may exist unless the others are cancelled; a cancelled
        // run does not block a new one for the same month.
        if (await cn.ExecuteScalarAsync<int>("""
            SELECT COUNT(*) FROM `TblPayrollRun` WHERE `BranchId` = @BranchId AND `PeriodYear` = @Year AND `PeriodMonth` = @Month AND `Status` <> @Cancelled;
            """, new { BranchId = request.BranchId, Year = request.PeriodYear, Month = request.PeriodMonth, Cancelled = (int)PayrollRunStatus.Cancelled }) > 0)
            throw new InvalidOperationException("This branch already has a payroll for that month.");
        // Checked before the insert so that a run cannot be created while the payroll accounts are
        // still missing; the recalculation that follows needs them too.
        await EnsureSettingsAsync(cn);

        int id;
        using (var transaction = cn.BeginTransaction())
        {
            try
            {
                // The voucher number is taken inside the transaction, so a rollback also drops the
                // insert that uses it.
                var (vchNo, fullVchNo) = await AssignVoucherNoAsync(cn, transaction, 51, "TblPayrollRun", "VchNo");
                id = await cn.ExecuteScalarAsync<int>("""
                    INSERT INTO `TblPayrollRun` (`VchTypeId`, `VchNo`, `FullVchNo`, `PeriodYear`, `PeriodMonth`, `PeriodStart`, `PeriodEnd`, `BranchId`, `PostingDate`, `Status`, `Note`, `UserIdAdd`)
                    VALUES (51, @VchNo, @FullVchNo, @Year, @Month, @Start, @End, @BranchId, @Posting, @Draft, @Note, @UserId);
                    SELECT LAST_INSERT_ID();
                    """, new
                {
                    VchNo = vchNo,
                    FullVchNo = fullVchNo,
                    Year = request.PeriodYear,
                    Month = request.PeriodMonth,
                    Start = start,
                    End = end,
                    BranchId = request.BranchId,
                    Posting = posting,
                    Draft = (int)PayrollRunStatus.Draft,
                    Note = Clean(request.Note),
                    UserId = userId
                }, transaction);
                transaction.Commit();
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }
        await RecalculateRunAsync(id, userId, branchIds);
        return id;
    }

    /// <summary>
    /// Turns blank or whitespace-only text into null and trims everything else, so empty notes are
    /// stored as NULL.
    /// </summary>
    private static string? Clean(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    /// <summary>
    /// Reads the setting row with Id 1 and requires the salaries payable account and both social
    /// insurance accounts to be set (greater than 0). Posting and payments later read these with
    /// `!.Value`, which relies on this check.
    /// </summary>
    private static async Task<PayrollSetting> EnsureSettingsAsync(IDbConnection cn, IDbTransaction? transaction = null)
    {
        var setting = await cn.QueryFirstOrDefaultAsync<PayrollSetting>("SELECT * FROM `TblPayrollSetting` WHERE `Id` = 1;", transaction: transaction)
                      ?? throw new InvalidOperationException("Set up payroll first: HR & Payroll Setup → Payroll Settings.");
        // `is not > 0` also rejects null, so an unset account and a 0 account fail the same way.
        if (setting.AccIdSalariesPayable is not > 0 || setting.AccIdSocialInsurancePayable is not > 0 || setting.AccIdSocialInsuranceExpense is not > 0)
            throw new InvalidOperationException("Choose the payroll accounts first: HR & Payroll Setup → Payroll Settings.");
        return setting;
    }

    /// <summary>
    /// Rebuilds every employee row of a Draft run from HR data, pay, rates, attendance and the
    /// values kept from earlier, inside one transaction. All reads happen before the transaction
    /// opens; only the deletes and writes run inside it.
    /// </summary>
    public async Task RecalculateRunAsync(int id, int userId, List<int> branchIds)
    {
        await EnsureRightAsync(userId, AppActivity.Payroll, RightType.Edit, "work out payrolls");
        using var cn = DapperConnection();
        if (cn.State != ConnectionState.Open) cn.Open();
        // No transaction is passed here, so the status check and the later writes are not under
        // the same lock.
        var run = await LoadForChangeAsync(cn, null, id, branchIds, PayrollRunStatus.Draft);
        var setting = await EnsureSettingsAsync(cn);

        // Pull days from the attendance register first, when the setting asks for it
        if (setting.AbsenceFromAttendance || setting.OvertimeFromAttendance)
            await _attendance.RecalculateAsync(new RecalculateAttendanceRequest { From = run.PeriodStart, To = run.PeriodEnd }, branchIds);

        // The people in this payroll: HR records in the run's branch that are marked InPayroll,
        // joined on or before the period end, not gone before the period start, either active or
        // with a leaving date, and not removed from this run by hand. HasAttendanceCode is a
        // boolean from IS NOT NULL.
        var people = (await cn.QueryAsync<PayrollPerson>("""
            SELECT h.`EmployeeId`, e.`Name`, h.`DepartmentId`, h.`ProjectId`, h.`JoinDate`, h.`LeftDate`, h.`PaymentMethod`, h.`Iban`, h.`BankRoutingCode`,
                   h.`SocialInsuranceScheme`, h.`ShiftStart`, h.`ShiftEnd`, h.`AttendanceCode` IS NOT NULL AS HasAttendanceCode
            FROM `TblEmployeeHr` h INNER JOIN `TblEmployee` e ON e.`Id` = h.`EmployeeId`
            WHERE h.`InPayroll` = 1 AND h.`BranchId` = @BranchId AND h.`JoinDate` <= @End
              AND (h.`LeftDate` IS NULL OR h.`LeftDate` >= @Start) AND (e.`IsActive` = 1 OR h.`LeftDate` IS NOT NULL)
              AND h.`EmployeeId` NOT IN (SELECT `EmployeeId` FROM `TblPayrollRemovedEmployee` WHERE `RunId` = @Id);
            """, new { Id = id, BranchId = run.BranchId, Start = run.PeriodStart, End = run.PeriodEnd })).ToList();

        // All pay components, keyed by Id. Calculate walks them, and so inactive components are in
        // the dictionary too.
        var components = (await cn.QueryAsync<PayComponent>("SELECT * FROM `TblPayComponent`;"))
            .ToDictionary(c => c.Id);

        // Pay, as of the end of the month, for every employee
        var pay = (await cn.QueryAsync<(int EmployeeId, int ComponentId, decimal Amount)>("""
            SELECT p.`EmployeeId`, p.`ComponentId`, p.`Amount` FROM `TblEmployeePay` p
            WHERE p.`EffectiveFrom` = (SELECT MAX(p2.`EffectiveFrom`) FROM `TblEmployeePay` p2
                WHERE p2.`EmployeeId` = p.`EmployeeId` AND p2.`ComponentId` = p.`ComponentId` AND p2.`EffectiveFrom` <= @End);
            """, new { End = run.PeriodEnd })).ToLookup(p => p.EmployeeId);

        // For each scheme and part, keeps only the newest rate in force by the period end, then
        // groups the result by scheme. Example: two Annuities rates effective before the period
        // end, one older and one newer, leave only the newer.
        var rates = (await cn.QueryAsync<SocialInsuranceRate>(
                "SELECT * FROM `TblSocialInsuranceRate` WHERE `EffectiveFrom` <= @End;", new { End = run.PeriodEnd }))
            .GroupBy(r => (r.Scheme, r.Part)).Select(g => g.OrderByDescending(r => r.EffectiveFrom).First()).ToLookup(r => r.Scheme);

        // Days and hours from the attendance register, in one go
        var attendance = (await cn.QueryAsync<(int EmployeeId, int Absent, int Overtime, int RestOvertime)>("""
            SELECT `EmployeeId`, SUM(`Status` = 2), SUM(CASE WHEN `Status` = 1 THEN `OvertimeMinutes` ELSE 0 END), SUM(CASE WHEN `Status` IN (3, 4) THEN `OvertimeMinutes` ELSE 0 END)
            FROM `TblAttendanceDay` WHERE `WorkDate` BETWEEN @Start AND @End GROUP BY `EmployeeId`;
            """, new { Start = run.PeriodStart, End = run.PeriodEnd })).ToDictionary(a => a.EmployeeId);

        // The rows saved by an earlier calculation: their ids are reused so that updates keep the
        // same payroll employee ids, and their days, hours and note are carried forward.
        var kept = (await cn.QueryAsync<Kept>("""
            SELECT `Id`, `EmployeeId`, `UnpaidDays`, `OvertimeHours`, `RestDayOvertimeHours`, `Note` FROM `TblPayrollEmployee` WHERE `RunId` = @Id;
            """, new { Id = id })).ToList();
        var keptByEmployee = kept.ToDictionary(k => k.EmployeeId);
        // The lines entered by hand for each kept employee. They must be read now because
        // SaveEmployeeAsync deletes all of an employee's lines before writing the new set, and
        // Calculate adds these back.
        var entered = (await cn.QueryAsync<PayrollLine>("""
            SELECT l.* FROM `TblPayrollLine` l INNER JOIN `TblPayrollEmployee` pe ON pe.`Id` = l.`PayrollEmployeeId`
            INNER JOIN `TblPayComponent` c ON c.`Id` = l.`ComponentId`
            WHERE pe.`RunId` = @Id AND c.`CalcType` = 3 AND c.`SystemRole` NOT IN (3, 4);
            """, new { Id = id })).ToLookup(l => l.PayrollEmployeeId);
        // Each kept row gets its own entered lines; a row without any gets an empty list from the
        // lookup.
        foreach (var k in kept) k.Entered = entered[k.Id].ToList();

        // One transaction covers the removals, every employee's save and the totals, so a failure
        // part way through leaves the run as it was.
        using var transaction = cn.BeginTransaction();
        try
        {
            // Whoever left the payroll goes
            var stay = people.Select(p => p.EmployeeId).ToHashSet();
            // Rows of employees no longer in the payroll (moved branch, left before the period,
            // taken out of InPayroll, or removed) are deleted.
            foreach (var gone in keptByEmployee.Values.Where(k => !stay.Contains(k.EmployeeId)))
                await cn.ExecuteAsync("DELETE FROM `TblPayrollEmployee` WHERE `Id` = @Id;", new { Id = gone.Id }, transaction);

            foreach (var p in people)
            {
                // `old` is null for someone new to this run, and the `?? 0` and `?? []` fallbacks
                // below then give zero days and no entered lines.
                keptByEmployee.TryGetValue(p.EmployeeId, out var old);
                var fromAttendance = p.HasAttendanceCode;
                attendance.TryGetValue(p.EmployeeId, out var day);
                // Absence days come from attendance only when the setting asks for it and the
                // employee has an attendance code. Otherwise the value stored on the row (for
                // example one typed in UpdateEmployeeAsync) is kept. An employee with no
                // attendance rows gets the default tuple, that is 0.
                var unpaid = setting.AbsenceFromAttendance && fromAttendance ? day.Absent : old?.UnpaidDays ?? 0;
                // Attendance overtime is stored in minutes and becomes hours to two decimals; for
                // example 135 minutes gives 2.25 hours.
                var overtime = setting.OvertimeFromAttendance && fromAttendance ? Math.Round(day.Overtime / 60m, 2) : old?.OvertimeHours ?? 0;
                var restOvertime = setting.OvertimeFromAttendance && fromAttendance ? Math.Round(day.RestOvertime / 60m, 2) : old?.RestDayOvertimeHours ?? 0;

                // The employee's latest amount for each component by the period end, keyed by
                // component id; an employee with no pay rows gets an empty dictionary.
                var amounts = pay[p.EmployeeId].ToDictionary(x => x.ComponentId, x => x.Amount);
                // Only the rates of the employee's own scheme are passed; a scheme without rates
                // gives an empty list, and so no contribution lines.
                var calc = Calculate(run, setting, p, components, amounts, rates[p.SocialInsuranceScheme].ToList(),
                    unpaid, overtime, restOvertime, old?.Entered ?? []);
                // Passing the old id makes this an update of the existing row; null inserts a new
                // one. The note is carried forward unchanged.
                await SaveEmployeeAsync(cn, transaction, run, p, old?.Id, calc, old?.Note);
            }

            // The run totals are summed from the employee rows just written, inside the same
            // transaction.
            await UpdateTotalsAsync(cn, transaction, id, userId);
            transaction.Commit();
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// The row shape of the people query in RecalculateRunAsync. Dapper fills it by column name,
    /// and the payment details are copied onto the payroll row.
    /// </summary>
    private class PayrollPerson
    {
        public int EmployeeId { get; set; }
        public string Name { get; set; } = "";
        public int? DepartmentId { get; set; }
        public int? ProjectId { get; set; }
        public DateTime? JoinDate { get; set; }
        public DateTime? LeftDate { get; set; }
        public SalaryPaymentMethod PaymentMethod { get; set; }
        public string? Iban { get; set; }
        public string? BankRoutingCode { get; set; }
        public SocialInsuranceScheme SocialInsuranceScheme { get; set; }
        public TimeSpan? ShiftStart { get; set; }
        public TimeSpan? ShiftEnd { get; set; }
        public bool HasAttendanceCode { get; set; }
    }

    /// <summary>
    /// The values a payroll employee row already holds, and its entered lines, carried from one
    /// recalculation to the next.
    /// </summary>
    private class Kept
    {
        public int Id { get; set; }
        public int EmployeeId { get; set; }
        public decimal UnpaidDays { get; set; }
        public decimal OvertimeHours { get; set; }
        public decimal RestDayOvertimeHours { get; set; }
        public string? Note { get; set; }
        public List<PayrollLine> Entered { get; set; } = [];
    }

    /// <summary>
    /// The result of Calculate for one employee: day and hour figures, and the lines that
    /// SaveEmployeeAsync sums into the row totals.
    /// </summary>
    private class Calculation
    {
        /// <summary>
        /// PeriodDays is the divisor for proration and day rates; PaidDays plus UnpaidDays equals
        /// the days paid out for.
        /// </summary>
        public decimal PeriodDays, PaidDays, UnpaidDays, OvertimeHours, RestDayOvertimeHours;
        public List<PayrollLine> Lines = [];
    }

    /// <summary>
    /// Builds one employee's lines in memory with no database access: prorated fixed and percentage
    /// components, an absence deduction, overtime, the entered lines and the social insurance
    /// contributions. Every amount is rounded to 2 places half away from zero, and lines that round
    /// to zero are dropped at the end.
    /// </summary>
    private static Calculation Calculate(PayrollRun run, PayrollSetting s, PayrollPerson p, Dictionary<int, PayComponent> components,
        Dictionary<int, decimal> amounts, List<SocialInsuranceRate> rates, decimal unpaid, decimal overtime, decimal restOvertime,
        List<PayrollLine> entered)
    {
        var c = new Calculation();
        // With DayBasis 2 the divisor is the month's real length; any other value uses a flat 30
        // days.
        var daysInMonth = DateTime.DaysInMonth(run.PeriodYear, run.PeriodMonth);
        c.PeriodDays = s.DayBasis == 2 ? daysInMonth : 30m;

        // Days the employee is there for
        var start = p.JoinDate is DateTime j && j > run.PeriodStart ? j.Date : run.PeriodStart;
        // Days before joining and after leaving are cut off. Example: in a 31-day month with a
        // 30-day basis, joining on day 17 gives start day 17, end day 31, and so 15 days worked.
        var end = p.LeftDate is DateTime left && left < run.PeriodEnd ? left.Date : run.PeriodEnd;
        // Both ends count, hence +1.
        var worked = (end - start).Days + 1;
        var paidOut = worked >= daysInMonth ? c.PeriodDays : Math.Min(c.PeriodDays, worked);   // a full month is counted as a full month
        // Continuing the example: paidOut is min(30, 15) = 15, so factor = 0.5. For a full 28-day
        // February on a 30-day basis, worked = 28 reaches daysInMonth, so paidOut = 30 and factor
        // = 1.
        var factor = c.PeriodDays == 0 ? 0m : paidOut / c.PeriodDays;

        // Unpaid days cannot go below 0 or above the days paid out: with 20 entered and paidOut
        // 15, UnpaidDays becomes 15 and PaidDays 0.
        c.UnpaidDays = Math.Clamp(unpaid, 0, paidOut);
        c.PaidDays = paidOut - c.UnpaidDays;
        c.OvertimeHours = Math.Max(0, overtime);
        c.RestDayOvertimeHours = Math.Max(0, restOvertime);

        // The basic salary is the amount of the first component with the Basic role; with no such
        // component or no amount, it is 0, which also turns off percentage components and
        // overtime.
        var basic = components.Values.FirstOrDefault(x => x.SystemRole == PayComponentRole.Basic);
        var fullBasic = basic != null && amounts.TryGetValue(basic.Id, out var x) ? x : 0m;

        // Rounding half away from zero means 12.345 becomes 12.35.
        decimal Round(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
        // `earnings` collects the full monthly amounts of the prorated earnings, for the absence
        // day rate. `insurableWage` collects the prorated amounts of the earnings flagged for
        // social insurance.
        decimal earnings = 0, insurableWage = 0;

        // Fixed and percentage components, prorated by days where the component says so
        foreach (var comp in components.Values.Where(c => c.CalcType != PayCalcType.EnteredInPayroll).OrderBy(c => c.Kind).ThenBy(c => c.SortOrder))
        {
            // A percentage component is a percent of the full basic, and only while it is active;
            // an inactive one gives 0 and is skipped. Example: basic 5000 at 25% gives 1250. Other
            // components use the employee's own amount, and 0 when there is none.
            var base_ = comp.CalcType == PayCalcType.PercentOfBasic
                ? (comp.IsActive ? fullBasic * (comp.Percent ?? 0) / 100 : 0)
                : amounts.GetValueOrDefault(comp.Id);
            // Components with no amount make no line, whether the amount is missing or zero.
            if (base_ == 0) continue;

            // Continuing the example: a prorated 1250 with factor 0.5 adds 625. A component that
            // is not prorated is paid in full even for a partial month.
            var addition = comp.ProratedByDays ? base_ * factor : base_;
            if (comp.Kind == PayComponentKind.Earning)
            {
                // Earnings that are not prorated do not count towards the absence day rate.
                if (comp.ProratedByDays) earnings += base_;
                // The insurable wage uses the prorated amount whether or not the component itself
                // is prorated.
                if (comp.InSocialInsuranceWage) insurableWage += base_ * factor;
            }
            // Quantity records the days paid only when the component was actually cut down (factor
            // below 1); a full month leaves it null.
            c.Lines.Add(new PayrollLine
            {
                LineType = comp.Kind == PayComponentKind.Earning ? PayrollLineType.Earning : PayrollLineType.Deduction,
                ComponentId = comp.Id, Description = comp.Name, Amount = Round(addition), AccId = comp.AccId,
                Quantity = comp.ProratedByDays && factor < 1 ? paidOut : null
            });
        }

        // A day missed is deducted at the day rate of the prorated earnings
        var absence = components.Values.FirstOrDefault(x => x.SystemRole == PayComponentRole.UnpaidAbsence);
        // Example: prorated earnings of 6000 a month on a 30-day basis with 2 unpaid days give
        // 6000 / 30 × 2 = 400. No line is made without an UnpaidAbsence component.
        if (c.UnpaidDays > 0 && absence != null && c.PeriodDays > 0)
            c.Lines.Add(new PayrollLine
            {
                LineType = PayrollLineType.Deduction, ComponentId = absence.Id, Description = absence.Name,
                Quantity = c.UnpaidDays, Amount = Round(earnings / c.PeriodDays * c.UnpaidDays), AccId = absence.AccId
            });

        // Overtime: the basic's hour rate, on the attendance register or as entered
        var overtimeComp = components.Values.FirstOrDefault(x => x.SystemRole == PayComponentRole.Overtime);
        // The employee's own shift times are used where set, otherwise the settings' work hours,
        // less the break. Example: 09:00 to 18:00 with a 60-minute break gives 8 hours.
        var shiftHours = (decimal)((p.ShiftEnd ?? s.WorkEnd) - (p.ShiftStart ?? s.WorkStart)).TotalHours - (decimal)s.BreakMinutes / 60;
        // Example: basic 6000 on a 30-day basis with 8-hour shifts gives 6000 / 30 / 8 = 25 an
        // hour. A shift of zero or negative length gives a rate of 0 and no overtime lines.
        var hourRate = c.PeriodDays > 0 && shiftHours > 0 ? fullBasic / c.PeriodDays / shiftHours : 0;
        if (overtimeComp != null && hourRate > 0)
        {
            // With OvertimeRate 1.25, 10 hours at 25 an hour gives 312.50. Rest-day hours use
            // OvertimeRateRestDay instead and get their own line under the same component.
            if (c.OvertimeHours > 0)
                c.Lines.Add(new PayrollLine { LineType = PayrollLineType.Earning, ComponentId = overtimeComp.Id, Description = overtimeComp.Name,
                    Quantity = c.OvertimeHours, Amount = Round(c.OvertimeHours * hourRate * s.OvertimeRate), AccId = overtimeComp.AccId });
            if (c.RestDayOvertimeHours > 0)
                c.Lines.Add(new PayrollLine { LineType = PayrollLineType.Earning, ComponentId = overtimeComp.Id, Description = overtimeComp.Name + " (rest days)",
                    Quantity = c.RestDayOvertimeHours, Amount = Round(c.RestDayOvertimeHours * hourRate * s.OvertimeRateRestDay), AccId = overtimeComp.AccId });
        }

        // Bonuses, advances, loans — entered in the payroll
        foreach (var e in entered.Where(e => e.Amount != 0 && e.ComponentId != null && components.ContainsKey(e.ComponentId.Value)))
        {
            // Entered lines whose component no longer exists, or whose amount is 0, were filtered
            // out above; the type and account come from the component as it is now, not from the
            // stored line.
            var comp = components[e.ComponentId!.Value];
            c.Lines.Add(new PayrollLine
            {
                LineType = comp.Kind == PayComponentKind.Earning ? PayrollLineType.Earning : PayrollLineType.Deduction,
                ComponentId = comp.Id, Description = string.IsNullOrWhiteSpace(e.Description) ? comp.Name : e.Description,
                Amount = Round(e.Amount), AccId = comp.AccId
            });
        }

        // Contributions are worked out only when some insurable wage exists, one part at a time in
        // Part order.
        if (insurableWage > 0)
            foreach (var rate in rates.OrderBy(r => r.Part))
            {
                // A part with AppliesBelowWage is charged only to wages under that limit: with a
                // limit of 1000, a wage of exactly 1000 skips the part.
                if (rate.AppliesBelowWage is decimal notAfter && insurableWage >= notAfter) continue;
                // Example: a wage of 50000 with a cap of 45000 is charged on 45000, so an employee
                // rate of 10% gives 4500. A cap of 0 or none leaves the wage as it is.
                var wage = rate.WageCap is decimal cap && cap > 0 ? Math.Min(insurableWage, cap) : insurableWage;   // capped at the highest insurable wage
                // Only the two Gpssa schemes are labelled GPSSA; every other scheme is labelled
                // GOSI. The description's Part text is what GetPayslipsAsync later matches against
                // ArabicParts.
                var name = p.SocialInsuranceScheme is SocialInsuranceScheme.Gpssa or SocialInsuranceScheme.GpssaManager ? "GPSSA" : "GOSI";
                if (rate.EmployeeRate != 0)
                    c.Lines.Add(new PayrollLine { LineType = PayrollLineType.EmployeeContribution,
                        Description = $"{name} – {rate.Part} {rate.EmployeeRate:0.##}%", Quantity = Round(wage), Amount = Round(wage * rate.EmployeeRate / 100) });
                if (rate.EmployerRate != 0)
                    c.Lines.Add(new PayrollLine { LineType = PayrollLineType.EmployerContribution,
                        Description = $"{name} – {rate.Part} {rate.EmployerRate:0.##}%", Quantity = Round(wage), Amount = Round(wage * rate.EmployerRate / 100) });
            }

        // Also drops lines that only round to 0.00, so the totals and the saved lines match.
        c.Lines.RemoveAll(l => l.Amount == 0);
        return c;
    }

    /// <summary>
    /// Writes one employee's totals and lines. Net is earnings less deductions less the employee's
    /// own contribution; the employer's contribution is stored but left out of Net.
    /// </summary>
    private static async Task SaveEmployeeAsync(IDbConnection cn, IDbTransaction transaction, PayrollRun run, PayrollPerson p, int? existingId,
        Calculation calc, string? note)
    {
        // The four totals are sums over the rounded line amounts, so the row always agrees with
        // its saved lines.
        var earnings = calc.Lines.Where(l => l.LineType == PayrollLineType.Earning).Sum(l => l.Amount);
        var deductions = calc.Lines.Where(l => l.LineType == PayrollLineType.Deduction).Sum(l => l.Amount);
        var ownContribution = calc.Lines.Where(l => l.LineType == PayrollLineType.EmployeeContribution).Sum(l => l.Amount);
        var ourContribution = calc.Lines.Where(l => l.LineType == PayrollLineType.EmployerContribution).Sum(l => l.Amount);

        // One parameter object serves both the UPDATE and the INSERT; each statement uses only the
        // names it needs.
        var row = new
        {
            Id = existingId ?? 0, RunId = run.Id, EmployeeId = p.EmployeeId, DepartmentId = p.DepartmentId, ProjectId = p.ProjectId,
            calc.PeriodDays, calc.PaidDays, calc.UnpaidDays, calc.OvertimeHours, calc.RestDayOvertimeHours,
            Earnings = earnings, Deductions = deductions, EmployeeContribution = ownContribution, EmployerContribution = ourContribution,
            Net = earnings - deductions - ownContribution, PaymentMethod = (int)p.PaymentMethod, p.Iban, p.BankRoutingCode, Note = note
        };
        int id;
        // `is > 0` treats null and 0 alike as a new row.
        if (existingId is > 0)
        {
            await cn.ExecuteAsync("""
                UPDATE `TblPayrollEmployee` SET `DepartmentId` = @DepartmentId, `ProjectId` = @ProjectId, `PeriodDays` = @PeriodDays, `PaidDays` = @PaidDays,
                    `UnpaidDays` = @UnpaidDays, `OvertimeHours` = @OvertimeHours, `RestDayOvertimeHours` = @RestDayOvertimeHours, `Earnings` = @Earnings,
                    `Deductions` = @Deductions, `EmployeeContribution` = @EmployeeContribution, `EmployerContribution` = @EmployerContribution, `Net` = @Net,
                    `PaymentMethod` = @PaymentMethod, `Iban` = @Iban, `BankRoutingCode` = @BankRoutingCode, `Note` = @Note
                WHERE `Id` = @Id;
                """, row, transaction);
            id = existingId.Value;
            // All of the row's lines are deleted, entered ones included; the caller passed those
            // into Calculate, so they come back in calc.Lines.
            await cn.ExecuteAsync("DELETE FROM `TblPayrollLine` WHERE `PayrollEmployeeId` = @Id;", new { Id = id }, transaction);
        }
        else
        {
            // The employee id and run id are written only on insert; an update keeps the ones
            // already on the row.
            id = await cn.ExecuteScalarAsync<int>("""
                INSERT INTO `TblPayrollEmployee` (`RunId`, `EmployeeId`, `DepartmentId`, `ProjectId`, `PeriodDays`, `PaidDays`, `UnpaidDays`, `OvertimeHours`, `RestDayOvertimeHours`,
                    `Earnings`, `Deductions`, `EmployeeContribution`, `EmployerContribution`, `Net`, `PaymentMethod`, `Iban`, `BankRoutingCode`, `Note`)
                VALUES (@RunId, @EmployeeId, @DepartmentId, @ProjectId, @PeriodDays, @PaidDays, @UnpaidDays, @OvertimeHours, @RestDayOvertimeHours,
                    @Earnings, @Deductions, @EmployeeContribution, @EmployerContribution, @Net, @PaymentMethod, @Iban, @BankRoutingCode, @Note);
                SELECT LAST_INSERT_ID();
                """, row, transaction);
        }
        // Descriptions longer than 150 characters are cut to 150 before they are inserted.
        foreach (var line in calc.Lines)
            await cn.ExecuteAsync("""
                INSERT INTO `TblPayrollLine` (`PayrollEmployeeId`, `LineType`, `ComponentId`, `Description`, `Quantity`, `Amount`, `AccId`)
                VALUES (@PayrollEmployeeId, @LineType, @ComponentId, @Description, @Quantity, @Amount, @AccId);
                """, new { PayrollEmployeeId = id, LineType = (int)line.LineType, line.ComponentId,
                    Description = line.Description.Length > 150 ? line.Description[..150] : line.Description, line.Quantity, line.Amount, line.AccId }, transaction);
    }

    /// <summary>
    /// Recomputes the six run totals from the employee rows with one subquery each; COALESCE turns
    /// the NULL sum of a run with no employees into 0. Paid is summed too, so the total paid stays
    /// correct after employees are removed.
    /// </summary>
    private static Task UpdateTotalsAsync(IDbConnection cn, IDbTransaction transaction, int runId, int userId) => cn.ExecuteAsync("""
        UPDATE `TblPayrollRun` r SET
            `TotalEarnings` = COALESCE((SELECT SUM(`Earnings`) FROM `TblPayrollEmployee` WHERE `RunId` = r.`Id`), 0),
            `TotalDeductions` = COALESCE((SELECT SUM(`Deductions`) FROM `TblPayrollEmployee` WHERE `RunId` = r.`Id`), 0),
            `TotalEmployeeContribution` = COALESCE((SELECT SUM(`EmployeeContribution`) FROM `TblPayrollEmployee` WHERE `RunId` = r.`Id`), 0),
            `TotalEmployerContribution` = COALESCE((SELECT SUM(`EmployerContribution`) FROM `TblPayrollEmployee` WHERE `RunId` = r.`Id`), 0),
            `TotalNet` = COALESCE((SELECT SUM(`Net`) FROM `TblPayrollEmployee` WHERE `RunId` = r.`Id`), 0),
            `TotalPaid` = COALESCE((SELECT SUM(`Paid`) FROM `TblPayrollEmployee` WHERE `RunId` = r.`Id`), 0),
            `UserIdModify` = @UserId
        WHERE r.`Id` = @RunId;
        """, new { RunId = runId, UserId = userId }, transaction);

    /// <summary>
    /// Saves hand-entered days, hours, note and entered lines for one employee of a Draft run, then
    /// recalculates the whole run. Attendance-driven values saved here are overwritten by the
    /// recalculation when the settings take them from attendance.
    /// </summary>
    public async Task UpdateEmployeeAsync(int runId, int payrollEmployeeId, PayrollEmployeeUpdate u, int userId, List<int> branchIds)
    {
        await EnsureRightAsync(userId, AppActivity.Payroll, RightType.Edit, "change payrolls");
        // Negative entered amounts are rejected further down as well; zero is allowed and simply
        // drops the line.
        if (u.UnpaidDays < 0 || u.OvertimeHours < 0 || u.RestDayOvertimeHours < 0)
            throw new InvalidOperationException("Days and hours can't be negative.");

        using var cn = DapperConnection();
        if (cn.State != ConnectionState.Open) cn.Open();
        // Run status and branch are checked before the employee, so an employee id from another
        // run fails with the branch or status message first.
        await LoadForChangeAsync(cn, null, runId, branchIds, PayrollRunStatus.Draft);
        // The payroll employee must belong to this run, which stops a request from editing a row
        // of another run through this run's id.
        if (await cn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM `TblPayrollEmployee` WHERE `Id` = @Id AND `RunId` = @RunId;", new { Id = payrollEmployeeId, RunId = runId }) == 0)
            throw new InvalidOperationException("The employee is not in this payroll.");

        var components = (await cn.QueryAsync<PayComponent>("SELECT * FROM `TblPayComponent`;")).ToDictionary(c => c.Id);
        foreach (var e in u.Entered)
        {
            // Only components calculated as EnteredInPayroll may be entered, and the Overtime and
            // UnpaidAbsence roles are excluded because Calculate makes those lines itself.
            if (!components.TryGetValue(e.ComponentId, out var comp) || comp.CalcType != PayCalcType.EnteredInPayroll || comp.SystemRole is PayComponentRole.Overtime or PayComponentRole.UnpaidAbsence)
                throw new InvalidOperationException("Only components worked out in each payroll (bonus, advance, loan…) can be entered here.");
            if (e.Amount < 0) throw new InvalidOperationException($"{comp.Name} can't be negative.");
        }
        // Fails before anything is written, so the edit is not saved when the recalculation after
        // it could not run.
        await EnsureSettingsAsync(cn);

        using (var transaction = cn.BeginTransaction())
        {
            // These values are what RecalculateRunAsync later reads as the kept days and hours.
            await cn.ExecuteAsync("""
                UPDATE `TblPayrollEmployee` SET `UnpaidDays` = @UnpaidDays, `OvertimeHours` = @OvertimeHours, `RestDayOvertimeHours` = @RestDayOvertimeHours, `Note` = @Note
                WHERE `Id` = @Id;
                """, new { Id = payrollEmployeeId, u.UnpaidDays, u.OvertimeHours, u.RestDayOvertimeHours, Note = Clean(u.Note) }, transaction);
            // Replaces the employee's entered lines: the old ones are deleted by the same filter
            // the recalculation uses to read them back.
            await cn.ExecuteAsync("""
                DELETE l FROM `TblPayrollLine` l INNER JOIN `TblPayComponent` c ON c.`Id` = l.`ComponentId`
                WHERE l.`PayrollEmployeeId` = @Id AND c.`CalcType` = 3 AND c.`SystemRole` NOT IN (3, 4);
                """, new { Id = payrollEmployeeId }, transaction);
            // Zero amounts are not stored, which is how an entered line is removed.
            foreach (var e in u.Entered.Where(e => e.Amount > 0))
                await cn.ExecuteAsync("""
                    INSERT INTO `TblPayrollLine` (`PayrollEmployeeId`, `LineType`, `ComponentId`, `Description`, `Amount`, `AccId`) VALUES (@Id, @LineType, @ComponentId, @Description, @Amount, @AccId);
                    """, new { Id = payrollEmployeeId, LineType = components[e.ComponentId].Kind == PayComponentKind.Earning ? 1 : 2,
                        e.ComponentId, Description = Clean(e.Description) ?? components[e.ComponentId].Name, e.Amount, components[e.ComponentId].AccId }, transaction);
            transaction.Commit();
        }
        // Runs after the commit and in a new connection, so the recalculation sees the new values;
        // if it fails, the edit stays saved.
        await RecalculateRunAsync(runId, userId, branchIds);
    }

    /// <summary>
    /// Takes an employee out of a Draft run and remembers the removal, so later recalculations do
    /// not add the employee back.
    /// </summary>
    public async Task RemoveEmployeeAsync(int runId, int payrollEmployeeId, int userId, List<int> branchIds)
    {
        await EnsureRightAsync(userId, AppActivity.Payroll, RightType.Edit, "change payrolls");
        using var cn = DapperConnection();
        if (cn.State != ConnectionState.Open) cn.Open();
        await LoadForChangeAsync(cn, null, runId, branchIds, PayrollRunStatus.Draft);
        using var transaction = cn.BeginTransaction();
        // The removal is copied from the payroll row before it is deleted, so it has to come
        // first. INSERT IGNORE lets a repeated removal pass without error.
        await cn.ExecuteAsync("""
            INSERT IGNORE INTO `TblPayrollRemovedEmployee` (`RunId`, `EmployeeId`)
            SELECT `RunId`, `EmployeeId` FROM `TblPayrollEmployee` WHERE `Id` = @Id AND `RunId` = @RunId;
            """, new { Id = payrollEmployeeId, RunId = runId }, transaction);
        // Filtering on RunId as well means an id from another run deletes nothing.
        await cn.ExecuteAsync("DELETE FROM `TblPayrollEmployee` WHERE `Id` = @Id AND `RunId` = @RunId;", new { Id = payrollEmployeeId, RunId = runId }, transaction);
        // Totals are recomputed in the same transaction as the delete.
        await UpdateTotalsAsync(cn, transaction, runId, userId);
        transaction.Commit();
    }

    #endregion

    #region Lifecycle

    /// <summary>
    /// Approving needs a Draft run and unapproving needs an Approved one; the same status update
    /// covers both directions.
    /// </summary>
    public async Task ApproveAsync(int id, bool approve, int userId, List<int> branchIds)
    {
        await EnsureRightAsync(userId, AppActivity.Payroll, RightType.Edit, "approve payrolls");
        using var cn = DapperConnection();
        if (cn.State != ConnectionState.Open) cn.Open();
        // The status check and the update below are separate statements with no transaction around
        // them.
        await LoadForChangeAsync(cn, null, id, branchIds, approve ? PayrollRunStatus.Draft : PayrollRunStatus.Approved);
        if (approve)
        {
            // An empty run cannot be approved.
            if (await cn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM `TblPayrollEmployee` WHERE `RunId` = @Id;", new { Id = id }) == 0)
                throw new InvalidOperationException("The payroll has no employees.");
            // Only the first employee found with a negative net is named; the other negative nets
            // are shown after this one is fixed.
            var negative = await cn.ExecuteScalarAsync<string?>("""
                SELECT e.`Name` FROM `TblPayrollEmployee` pe INNER JOIN `TblEmployee` e ON e.`Id` = pe.`EmployeeId` WHERE pe.`RunId` = @Id AND pe.`Net` < 0 LIMIT 1;
                """, new { Id = id });
            if (negative != null) throw new InvalidOperationException($"{negative}'s net salary is negative. Reduce the deductions first.");
        }
        // Unapproving clears ApprovedBy and ApprovedAt, and the approval time is stored in UTC.
        await cn.ExecuteAsync("""
            UPDATE `TblPayrollRun` SET `Status` = @Status, `ApprovedBy` = @By, `ApprovedAt` = @At, `UserIdModify` = @UserId WHERE `Id` = @Id;
            """, new { Id = id, Status = approve ? (int)PayrollRunStatus.Approved : (int)PayrollRunStatus.Draft,
                By = approve ? userId : (int?)null, At = approve ? DateTime.UtcNow : (DateTime?)null, UserId = userId });
    }

    /// <summary>
    /// Posts an Approved run to the journal in one transaction and marks it Posted. Earnings are
    /// debited and deductions credited per account and project; contributions and the net are
    /// credited to the setting accounts.
    /// </summary>
    public async Task PostAsync(int id, int userId, List<int> branchIds)
    {
        await EnsureRightAsync(userId, AppActivity.Payroll, RightType.Edit, "post payrolls");
        using var cn = DapperConnection();
        if (cn.State != ConnectionState.Open) cn.Open();
        using var transaction = cn.BeginTransaction();
        try
        {
            // The status is read inside the transaction, together with the journal write and the
            // status change.
            var run = await LoadForChangeAsync(cn, transaction, id, branchIds, PayrollRunStatus.Approved);
            var s = await EnsureSettingsAsync(cn, transaction);

            // All lines of the run, with each employee's project; only the type, account, amount,
            // project and description are needed.
            var lines = (await cn.QueryAsync<(int LineType, int? AccId, decimal Amount, int? ProjectId, string? CompName)>("""
                SELECT l.`LineType`, l.`AccId`, l.`Amount`, pe.`ProjectId`, l.`Description` FROM `TblPayrollLine` l
                INNER JOIN `TblPayrollEmployee` pe ON pe.`Id` = l.`PayrollEmployeeId` WHERE pe.`RunId` = @Id;
                """, new { Id = id}, transaction)).ToList();
            // FirstOrDefault on a value tuple gives a default with a null CompName when every line
            // of the listed types has an account, so the null check means none was found.
            var missing = lines.FirstOrDefault(l => l.LineType is 1 or 2 && l.AccId is not > 0);
            if (missing.CompName != null) throw new InvalidOperationException($"\"{missing.CompName}\" has no account. Choose it in HR & Payroll Setup → Pay Components.");

            // The same narration is used for every entry of this posting.
            var narration = $"Payroll {run.FullVchNo} {run.PeriodName}";
            var entries = new List<JournalEntry>();
            // Earnings are debited, summed per account and project. Example: two employees on the
            // same account but in different projects give two debit entries.
            entries.AddRange(lines.Where(l => l.LineType == (int)PayrollLineType.Earning)
                .GroupBy(l => (l.AccId!.Value, l.ProjectId))
                .Select(g => Je(g.Key.Value, g.Sum(l => l.Amount), 0m, g.Key.ProjectId)));
            // Deductions are credited the same way, per account and project.
            entries.AddRange(lines.Where(l => l.LineType == (int)PayrollLineType.Deduction)
                .GroupBy(l => (l.AccId!.Value, l.ProjectId))
                .Select(g => Je(g.Key.Value, 0m, g.Sum(l => l.Amount), g.Key.ProjectId)));

            // Contribution lines have no account of their own; they go only to the two setting
            // accounts below.
            var employeeContribution = lines.Where(l => l.LineType == (int)PayrollLineType.EmployeeContribution).Sum(l => l.Amount);
            var employerContribution = lines.Where(l => l.LineType == (int)PayrollLineType.EmployerContribution).Sum(l => l.Amount);
            // Balance check with earnings 10000, deductions 500, employee contribution 900,
            // employer contribution 1200: debits are 10000 + 1200 = 11200, credits are 500 + 2100
            // + net 8600 = 11200.
            entries.Add(Je(s.AccIdSocialInsurancePayable!.Value, 0, employeeContribution + employerContribution));   // owed to the insurance fund
            entries.Add(Je(s.AccIdSocialInsuranceExpense!.Value, employerContribution, 0));
            var net = lines.Where(l => l.LineType == (int)PayrollLineType.Earning).Sum(l => l.Amount)
                      - lines.Where(l => l.LineType == (int)PayrollLineType.Deduction).Sum(l => l.Amount)
                      - employeeContribution;
            entries.Add(Je(s.AccIdSalariesPayable!.Value, 0, net));                          // owed to the employees — credit or debit, whichever it is

            // A deduction can cost more than the pay, giving a net that's the wrong way round
            foreach (var e in entries.Where(r => r.DrAmount < 0 || r.CrAmount < 0))
            {
                // A negative side is moved to the other side: a net credit of -200 gives DrAmount
                // 200 and CrAmount 0.
                var net2 = e.DrAmount - e.CrAmount;
                e.DrAmount = net2 > 0 ? net2 : 0;
                e.CrAmount = net2 < 0 ? -net2 : 0;
            }
            // Written in the same transaction as the status change, so a failed posting leaves the
            // run Approved with no entries.
            await PostJournalEntriesAsync1(cn, transaction, entries, false);

            await cn.ExecuteAsync("UPDATE `TblPayrollRun` SET `Status` = @Posted, `UserIdModify` = @UserId WHERE `Id` = @Id;",
                new { Id = id, Posted = (int)PayrollRunStatus.Posted, UserId = userId }, transaction);
            transaction.Commit();

            // Every entry is dated on the run's posting date and carries the run's reference type,
            // id and branch; only the project differs between entries.
            JournalEntry Je(int accId, decimal dr, decimal cr, int? projectId = null) => new()
            {
                TranDate = run.PostingDate, AccId = accId, DrAmount = dr, CrAmount = cr,
                RefType = RunRefType, RefTrId = run.Id, BranchId = run.BranchId, ProjectId = projectId, Narration = narration
            };
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Cancels a Posted run by reversing its journal entries; a reason is required and is stored
    /// trimmed on the run.
    /// </summary>
    public async Task CancelAsync(int id, string? reason, int userId, List<int> branchIds)
    {
        await EnsureRightAsync(userId, AppActivity.Payroll, RightType.Cancel, "cancel payrolls");
        if (string.IsNullOrWhiteSpace(reason)) throw new InvalidOperationException("Enter the reason for cancelling.");
        using var cn = DapperConnection();
        if (cn.State != ConnectionState.Open) cn.Open();
        using var transaction = cn.BeginTransaction();
        try
        {
            // Only Posted runs can be cancelled; Draft and Approved runs are deleted with
            // DeleteAsync instead.
            var run = await LoadForChangeAsync(cn, transaction, id, branchIds, PayrollRunStatus.Posted);
            // The run cannot be cancelled while any of its salary payments is still in status 1;
            // those payments have to be cancelled first.
            if (await cn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM `TblSalaryPayment` WHERE `RunId` = @Id AND `Status` = 1;", new { Id = id }, transaction) > 0)
                throw new InvalidOperationException("Salaries of this payroll have been paid. Cancel the salary payments first.");
            // The reversal is dated today, not on the posting date.
            await CancelJournalAsync(cn, transaction, RunRefType, id, DateTime.Today, $"Cancelled payroll {run.FullVchNo}: {reason.Trim()}");
            await cn.ExecuteAsync("UPDATE `TblPayrollRun` SET `Status` = @Cancelled, `CancelReason` = @Reason, `UserIdModify` = @UserId WHERE `Id` = @Id;",
                new { Id = id, Cancelled = (int)PayrollRunStatus.Cancelled, Reason = reason.Trim(), UserId = userId }, transaction);
            transaction.Commit();
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Deletes a Draft or Approved run outright, without any journal work; Posted and Cancelled
    /// runs cannot be deleted.
    /// </summary>
    public async Task DeleteAsync(int id, int userId, List<int> branchIds)
    {
        await EnsureDeleteRightAsync(userId, AppActivity.Payroll, "payrolls");
        using var cn = DapperConnection();
        if (cn.State != ConnectionState.Open) cn.Open();
        // The check and the delete run on the same connection but outside any transaction.
        await LoadForChangeAsync(cn, null, id, branchIds, PayrollRunStatus.Draft, PayrollRunStatus.Approved);
        await cn.ExecuteAsync("DELETE FROM `TblPayrollRun` WHERE `Id` = @Id;", new { Id = id });
    }

    #endregion

    #region Salaries paid

    /// <summary>
    /// Records a salary payment against a Posted run: it checks each amount against the employee's
    /// unpaid balance, raises Paid, writes the payment and its details, and posts a debit to
    /// salaries payable with a credit to the paying account.
    /// </summary>
    public async Task<int> PayAsync(SalaryPayment p, int userId, List<int> branchIds)
    {
        await EnsureCreateRightAsync(userId, AppActivity.SalaryPayment, "salary payments");
        // Lines of zero or less are dropped before anything is checked, so they are neither
        // validated nor stored.
        var lines = p.Lines.Where(l => l.Amount > 0).ToList();
        if (lines.Count == 0) throw new InvalidOperationException("Choose the employees to pay.");

        using var cn = DapperConnection();
        if (cn.State != ConnectionState.Open) cn.Open();
        using var transaction = cn.BeginTransaction();
        try
        {
            // Salaries can be paid only after posting, because the payment debits the salaries
            // payable account that posting credited.
            var run = await LoadForChangeAsync(cn, transaction, p.RunId, branchIds, PayrollRunStatus.Posted);
            var s = await EnsureSettingsAsync(cn, transaction);

            // A missing account yields the default tuple, which fails the same type check as a
            // wrong account.
            var acc = await cn.QueryFirstOrDefaultAsync<(int AccTypeId, bool IsGroup)>(
                "SELECT `AccTypeId`, `IsGroup` FROM `TblAccount` WHERE `Id` = @Id;", new { Id = p.AccId }, transaction);
            // The account must be of the one accepted type and must not be a group account.
            if (acc.AccTypeId != 16 || acc.IsGroup) throw new InvalidOperationException("Pay from a bank or cash account.");
            // The date is checked only against the start of the period, so a payment may be dated
            // before the period ends.
            if (p.PaymentDate.Date < run.PeriodStart) throw new InvalidOperationException("The payment can't be before the payroll's month.");

            // Each employee's current Net and Paid, keyed by payroll employee id, read inside the
            // transaction.
            var balances = (await cn.QueryAsync<(int Id, decimal Net, decimal Paid, string Name)>("""
                SELECT pe.`Id`, pe.`Net`, pe.`Paid`, e.`Name` FROM `TblPayrollEmployee` pe INNER JOIN `TblEmployee` e ON e.`Id` = pe.`EmployeeId` WHERE pe.`RunId` = @Id;
                """, new { Id = run.Id }, transaction)).ToDictionary(b => b.Id);
            foreach (var l in lines)
            {
                if (!balances.TryGetValue(l.PayrollEmployeeId, out var b)) throw new InvalidOperationException("An employee is not in this payroll.");
                // Both sides are rounded to 2 places first. Example: Net 5000 with 3000 already
                // paid allows up to 2000.
                if (Math.Round(l.Amount, 2) > Math.Round(b.Net - b.Paid, 2))
                    throw new InvalidOperationException($"{b.Name}: only {b.Net - b.Paid:N2} is still to be paid.");
            }
            // The header amount and the journal use this rounded total.
            var total = Math.Round(lines.Sum(l => l.Amount), 2);
            // The voucher number is taken inside the transaction, like the run's.
            var (vchNo, fullVchNo) = await AssignVoucherNoAsync(cn, transaction, 52, "TblSalaryPayment", "VchNo");

            var id = await cn.ExecuteScalarAsync<int>("""
                INSERT INTO `TblSalaryPayment` (`VchTypeId`, `VchNo`, `FullVchNo`, `RunId`, `PaymentDate`, `BranchId`, `AccId`, `Amount`, `Status`, `RefNumber`, `Note`, `UserIdAdd`)
                VALUES (52, @VchNo, @FullVchNo, @RunId, @Date, @BranchId, @AccId, @Amount, 1, @RefNumber, @Note, @UserId);
                SELECT LAST_INSERT_ID();
                """, new { VchNo = vchNo, FullVchNo = fullVchNo, RunId = run.Id, Date = p.PaymentDate.Date, run.BranchId, p.AccId, Amount = total,
                    RefNumber = Clean(p.RefNumber), Note = Clean(p.Note), UserId = userId }, transaction);
            // Each detail row and each Paid increase uses the same rounded amount, so cancelling
            // the payment later subtracts exactly what was added.
            foreach (var l in lines)
            {
                await cn.ExecuteAsync("INSERT INTO `TblSalaryPaymentDetail` (`PaymentId`, `PayrollEmployeeId`, `Amount`) VALUES (@Id, @Pe, @Amount);",
                    new { Id = id, Pe = l.PayrollEmployeeId, Amount = Math.Round(l.Amount, 2) }, transaction);
                // Paid is raised in SQL from its stored value, not from the balance read above.
                await cn.ExecuteAsync("UPDATE `TblPayrollEmployee` SET `Paid` = `Paid` + @Amount WHERE `Id` = @Pe;",
                    new { Pe = l.PayrollEmployeeId, Amount = Math.Round(l.Amount, 2) }, transaction);
            }
            // The run's TotalPaid is recomputed from every employee's Paid.
            await cn.ExecuteAsync("UPDATE `TblPayrollRun` SET `TotalPaid` = (SELECT SUM(`Paid`) FROM `TblPayrollEmployee` WHERE `RunId` = @Id) WHERE `Id` = @Id;", new { Id = run.Id }, transaction);

            var narration = $"Salary payment {fullVchNo} for payroll {run.FullVchNo} {run.PeriodName}";
            // Dated on the payment date, with the payment's own reference type and id, so
            // cancelling the payment finds these entries and not the run's.
            await PostJournalEntriesAsync1(cn, transaction,
            [
                new JournalEntry { TranDate = p.PaymentDate.Date, AccId = s.AccIdSalariesPayable!.Value, DrAmount = total, RefType = PaymentRefType, RefTrId = id, BranchId = run.BranchId, Narration = narration },
                new JournalEntry { TranDate = p.PaymentDate.Date, AccId = p.AccId, CrAmount = total, RefType = PaymentRefType, RefTrId = id, BranchId = run.BranchId, Narration = narration }
            ], false);
            transaction.Commit();
            return id;
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Cancels a salary payment: it reverses its journal entries, lowers each employee's Paid by
    /// the detail amounts, marks the payment cancelled and recomputes the run's TotalPaid.
    /// </summary>
    public async Task CancelPaymentAsync(int paymentId, string? reason, int userId, List<int> branchIds)
    {
        await EnsureRightAsync(userId, AppActivity.SalaryPayment, RightType.Cancel, "cancel salary payments");
        if (string.IsNullOrWhiteSpace(reason)) throw new InvalidOperationException("Enter the reason for cancelling.");
        using var cn = DapperConnection();
        if (cn.State != ConnectionState.Open) cn.Open();
        using var transaction = cn.BeginTransaction();
        try
        {
            var payment = await cn.QueryFirstOrDefaultAsync<SalaryPayment>("SELECT * FROM `TblSalaryPayment` WHERE `Id` = @Id;", new { Id = paymentId }, transaction)
                          ?? throw new InvalidOperationException("The payment was not found.");
            if (!branchIds.Contains(payment.BranchId)) throw new UnauthorizedAccessException("You don't have access to this payment's branch.");
            // A second cancellation is refused, so Paid is not lowered twice.
            if (payment.Status == SalaryPaymentStatus.Cancelled) throw new InvalidOperationException("The payment is already cancelled.");

            await CancelJournalAsync(cn, transaction, PaymentRefType, paymentId, DateTime.Today, $"Cancelled salary payment {payment.FullVchNo}: {reason.Trim()}");
            // Subtracts each detail amount from its payroll employee in one joined UPDATE.
            await cn.ExecuteAsync("""
                UPDATE `TblPayrollEmployee` pe INNER JOIN `TblSalaryPaymentDetail` d ON d.`PayrollEmployeeId` = pe.`Id` SET pe.`Paid` = pe.`Paid` - d.`Amount` WHERE d.`PaymentId` = @Id;
                """, new { Id = paymentId }, transaction);
            await cn.ExecuteAsync("UPDATE `TblSalaryPayment` SET `Status` = 2, `CancelReason` = @Reason, `UserIdModify` = @UserId WHERE `Id` = @Id;",
                new { Id = paymentId, Reason = reason.Trim(), UserId = userId }, transaction);
            // Uses the payment's RunId, since the run is not loaded here.
            await cn.ExecuteAsync("UPDATE `TblPayrollRun` SET `TotalPaid` = (SELECT SUM(`Paid`) FROM `TblPayrollEmployee` WHERE `RunId` = @Id) WHERE `Id` = @Id;", new { Id = payment.RunId }, transaction);
            transaction.Commit();
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }

    #endregion

    #region Payslips

    /// <summary>
    /// The payslips of a payroll — everyone, or one employee.
    /// </summary>
    public async Task<List<PayslipDocument>> GetPayslipsAsync(int runId, int? payrollEmployeeId, List<int> branchIds)
    {
        // GetRunAsync does the branch check and loads every employee with their lines; a missing
        // run becomes an exception here instead of null.
        var run = await GetRunAsync(runId, branchIds) ?? throw new InvalidOperationException("The payroll was not found.");
        // DefaultIfEmpty(-1) keeps the IN list from being empty when the run has no employees. An
        // employee without an HR record is missing from the dictionary and gets the default tuple
        // further down.
        var cards = (await GetDataListAsync<(int EmployeeId, string RegionalName, string IdNumber, DateTime? JoinDate, string BankName, string Nationality)>("""
            SELECT h.`EmployeeId`, h.`RegionalName`, h.`IdNumber`, h.`JoinDate`, h.`BankName`, n.`Name` FROM `TblEmployeeHr` h
            LEFT JOIN `TblCountries` n ON n.`Id` = h.`NationalityId` WHERE h.`EmployeeId` IN @Ids;
            """, new { Ids = run.Employees.Select(e => e.EmployeeId).DefaultIfEmpty(-1).ToList() }))
            .ToDictionary(h => h.EmployeeId);
        // The code of the base currency; when none is marked, it is null.
        var currency = await ExecuteScalarAsync<string>("""
            SELECT c.`Code` FROM `TblTenantCurrency` t INNER JOIN `TblCurrency` c ON c.`Id` = t.`CurrencyId` WHERE t.`IsBaseCurrency` = 1 LIMIT 1;
            """);
        // The month name is taken from the ar-AE culture's calendar, for the Arabic side of the
        // payslip.
        var arabic = new System.Globalization.CultureInfo("ar-AE");
        var periodAr = $"{arabic.DateTimeFormat.GetMonthName(run.PeriodMonth)} {run.PeriodYear}";

        // A null payrollEmployeeId returns everyone's payslip; an id that is not in the run
        // returns an empty list.
        return run.Employees.Where(e => payrollEmployeeId == null || e.Id == payrollEmployeeId).Select(e =>
        {
            // A missing HR record leaves hr as the default tuple, so its names and numbers are
            // null.
            cards.TryGetValue(e.EmployeeId, out var hr);
            var doc = new PayslipDocument
            {
                FullVchNo = run.FullVchNo, PeriodName = run.PeriodName, PeriodNameAr = periodAr,
                PeriodStart = run.PeriodStart, PeriodEnd = run.PeriodEnd, PayDate = run.PostingDate,
                EmployeeName = e.EmployeeName, EmployeeRegionalName = hr.RegionalName, EmployeeCode = e.EmployeeCode,
                DesignationName = e.DesignationName, DepartmentName = e.DepartmentName, BranchName = run.BranchName,
                NationalityName = hr.Nationality,
                IdNumber = hr.IdNumber,
                JoinDate = hr.JoinDate,
                BankName = e.PaymentMethod == SalaryPaymentMethod.Cash ? null : hr.BankName,
                Iban = e.PaymentMethod == SalaryPaymentMethod.Cash ? null : e.Iban,
                PaymentMethodName = HrNames.PaymentMethodName(e.PaymentMethod),
                PeriodDays = e.PeriodDays, PaidDays = e.PaidDays, UnpaidDays = e.UnpaidDays, OvertimeHours = e.OvertimeHours + e.RestDayOvertimeHours,
                TotalEarnings = e.Earnings, TotalDeductions = e.Deductions + e.EmployeeContribution, NetPay = e.Net, EmployerContribution = e.EmployerContribution,
                CurrencyCode = currency, Note = e.Note
            };
            // The employer's contribution is left out of the lines but is still shown on its own
            // as EmployerContribution.
            foreach (var l in e.Lines.Where(l => l.LineType != PayrollLineType.EmployerContribution))
            {
                var name = l.RegionalName;
                if (l.LineType == PayrollLineType.EmployeeContribution)
                {
                    // Contribution lines have no component and so no regional name; the part is
                    // found by searching the description that Calculate built for any ArabicParts
                    // key, ignoring case.
                    var part = ArabicParts.Keys.FirstOrDefault(k => l.Description.Contains(k, StringComparison.OrdinalIgnoreCase));
                    name = "التأمينات الاجتماعية" + (part != null ? " – " + ArabicParts[part] : "");
                }
                // Quantity is shown after the description for days or hours; contribution lines
                // are left out because their Quantity holds the insurable wage.
                var more = l.Quantity is > 0 && l.LineType != PayrollLineType.EmployeeContribution ? $" ({l.Quantity:0.##})" : "";
                // Anything that is not an earning, employee contributions included, goes in the
                // deduction column, which matches TotalDeductions above.
                doc.Details.Add(new PayslipLine
                {
                    Description = l.Description + more,
                    DescriptionAr = name,
                    EarningText = l.LineType == PayrollLineType.Earning ? l.Amount.ToString("N2") : "",
                    DeductionText = l.LineType != PayrollLineType.Earning ? l.Amount.ToString("N2") : ""
                });
            }
            return doc;
        }).ToList();
    }

    /// <summary>
    /// Arabic names of the social insurance parts, found in the contribution line's description.
    /// </summary>
    private static readonly Dictionary<string, string> ArabicParts = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Annuities"] = "المعاشات",
        ["SANED"] = "ساند",
        ["Occupational hazards"] = "الأخطار المهنية",
        ["Pension"] = "المعاش"
    };

    #endregion

    #region WPS file and bank sheet

    /// <summary>
    /// The WPS salary information file (SIF): one EDR record per employee paid by bank, and a control record.
    /// </summary>
    public async Task<PayrollFile> BuildWpsFileAsync(int runId, WpsFileRequest request, List<int> branchIds)
    {
        // GetRunAsync provides the employees, their lines and the branch check; the file is built
        // from the stored results without recalculating.
        var run = await GetRunAsync(runId, branchIds) ?? throw new InvalidOperationException("The payroll was not found.");
        // Only Approved or Posted runs can be exported.
        if (run.Status is not (PayrollRunStatus.Approved or PayrollRunStatus.Posted)) throw new InvalidOperationException("Approve the payroll first.");
        // A missing setting row becomes an empty setting, so the check below fails with the setup
        // message instead of a null error.
        var s = await GetDataSingleAsync<PayrollSetting>("SELECT * FROM `TblPayrollSetting` WHERE `Id` = 1;") ?? new PayrollSetting();
        // Every character that is not a digit is stripped, so spaces or dashes typed into the IDs
        // are removed.
        var molId = Digits(s.EmployerMolId);
        var bankCode = Digits(s.EmployerBankRoutingCode);
        // Both employer IDs are needed for the control record.
        if (molId.Length == 0 || bankCode.Length == 0)
            throw new InvalidOperationException("Enter the MOHRE establishment ID and the employer's bank routing code in HR & Payroll Setup → Payroll Settings.");

        // The labour card number of each employee, keyed by employee id; an employee without an HR
        // record falls back to null and then an empty string.
        var labourCards = (await GetDataListAsync<(int EmployeeId, string LabourCardNo)>(
                "SELECT `EmployeeId`, `LabourCardNo` FROM `TblEmployeeHr` WHERE `EmployeeId` IN @Ids;", new { Ids = run.Employees.Select(e => e.EmployeeId).DefaultIfEmpty(-1).ToList() }))
            .ToDictionary(x => x.EmployeeId, x => x.LabourCardNo);
        // Components flagged as variable pay, which decide the split between fixed and variable
        // pay below.
        var variableIds = (await GetDataListAsync<int>("SELECT `Id` FROM `TblPayComponent` WHERE `IsVariablePay` = 1;")).ToHashSet();
        var currency = await ExecuteScalarAsync<string>("SELECT c.`Code` FROM `TblTenantCurrency` t INNER JOIN `TblCurrency` c ON c.`Id` = t.`CurrencyId` WHERE t.`IsBaseCurrency` = 1 LIMIT 1;");

        var file = new PayrollFile();
        // Only a warning is given; the amounts are still written as stored, with AED in the
        // control record.
        if (currency != "AED") file.Warnings.Add($"The company's base currency is {currency}; WPS files are in AED.");

        var records = new List<string>();
        decimal total = 0;
        // A null PayrollEmployeeIds takes every employee; otherwise only the listed payroll
        // employee ids are used.
        foreach (var e in run.Employees.Where(e => request.PayrollEmployeeIds == null || request.PayrollEmployeeIds.Contains(e.Id)))
        {
            // Every employee left out is named in a warning, so the file comes with a list of who
            // was skipped and why.
            if (e.PaymentMethod == SalaryPaymentMethod.Cash) { file.Warnings.Add($"{e.EmployeeName}: paid in cash, not in the file."); continue; }
            if (e.Net <= 0) { file.Warnings.Add($"{e.EmployeeName}: nothing to pay."); continue; }
            var cardNo = Digits(labourCards.GetValueOrDefault(e.EmployeeId));
            var routing = Digits(e.BankRoutingCode);
            var iban = (e.Iban ?? "").Replace(" ", "").ToUpperInvariant();
            // The card number must have exactly 14 digits once the non-digits are removed.
            if (cardNo.Length != 14) { file.Warnings.Add($"{e.EmployeeName}: the labour card number (MOHRE person ID) must have 14 digits."); continue; }
            if (routing.Length == 0) { file.Warnings.Add($"{e.EmployeeName}: no bank routing code."); continue; }
            // Only the Bank payment method is held to an AE IBAN of 23 characters; any other
            // method that is not cash passes with whatever IBAN it has.
            if (e.PaymentMethod == SalaryPaymentMethod.Bank && (!iban.StartsWith("AE") || iban.Length != 23))
            { file.Warnings.Add($"{e.EmployeeName}: the IBAN must be a UAE IBAN of 23 characters."); continue; }

            // Variable pay is the sum of the employee's earning lines from variable components,
            // capped at the net. Example: net 7000 with variable lines of 1500 gives 1500 variable
            // and 5500 fixed; variable lines of 8000 would give 7000 and 0.
            var variable = Math.Min(e.Net, e.Lines.Where(l => l.LineType == PayrollLineType.Earning && l.ComponentId != null && variableIds.Contains(l.ComponentId.Value)).Sum(l => l.Amount));
            var fixedPay = e.Net - variable;
            // The day count is the paid and unpaid days together, rounded to whole days.
            var daysInMonth = (int)Math.Round(e.PaidDays + e.UnpaidDays);
            // Each EDR record: card number, routing code padded to 9 digits, IBAN, period start
            // and end, days, fixed and variable pay, and unpaid days rounded; numbers use the
            // invariant culture so the decimal point is always a dot.
            records.Add(string.Join(",",
                "EDR",
                cardNo,
                routing.PadLeft(9, '0'),
                iban,
                run.PeriodStart.ToString("yyyy-MM-dd"),
                run.PeriodEnd.ToString("yyyy-MM-dd"),
                daysInMonth.ToString(System.Globalization.CultureInfo.InvariantCulture),
                fixedPay.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                variable.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                ((int)Math.Round(e.UnpaidDays)).ToString(System.Globalization.CultureInfo.InvariantCulture)));
            // The control total adds the same net figures that were split into fixed and variable
            // pay.
            total += e.Net;
        }
        // With no usable employee, the file is refused and the warnings are joined into the
        // message.
        if (records.Count == 0) throw new InvalidOperationException("No employee can go in the WPS file: " + string.Join(" ", file.Warnings));

        // Local time is used for the creation date and time in the control record and in the file
        // name.
        var now = DateTime.Now;
        // The SCR control record: the establishment ID padded to 13 digits, the bank code padded
        // to 9, creation date and time, the salary month as MMyyyy from the period end, the record
        // count, the total and the currency.
        var control = string.Join(",",
            "SCR",
            molId.PadLeft(13, '0'),
            bankCode.PadLeft(9, '0'),
            now.ToString("yyyy-MM-dd"),
            now.ToString("HHmm"),
            run.PeriodEnd.ToString("MMyyyy"),
            records.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
            total.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
            "AED");
        // The request decides whether the control record goes before or after the EDR records.
        if (request.ControlRecordFirst) records.Insert(0, control); else records.Add(control);

        // The file name is the padded establishment ID followed by the creation time as
        // yyMMddHHmmss, with the .SIF extension.
        file.FileName = $"{molId.PadLeft(13, '0')}{now:yyMMddHHmmss}.SIF";
        // Records are joined with CRLF and end with one, encoded as ASCII; any character outside
        // ASCII becomes '?'.
        file.ContentBase64 = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(string.Join("\r\n", records) + "\r\n"));
        return file;
    }

    /// <summary>
    /// Keeps only the digit characters, and turns null into an empty string.
    /// </summary>
    private static string Digits(string? text) => new(((text ?? "").Where(char.IsDigit).ToArray()));

    /// <summary>
    /// The salaries as a spreadsheet, for the bank's portal or a payment batch.
    /// Deductions are shown as one amount — the component split is in the payslip.
    /// </summary>
    public async Task<PayrollFile> BuildBankSheetAsync(int runId, List<int> branchIds)
    {
        // The same approval rule as the WPS file applies; every employee is listed, including
        // those paid in cash.
        var run = await GetRunAsync(runId, branchIds) ?? throw new InvalidOperationException("The payroll was not found.");
        if (run.Status is not (PayrollRunStatus.Approved or PayrollRunStatus.Posted)) throw new InvalidOperationException("Approve the payroll first.");
        // The ID number and bank name from HR, keyed by employee id; a missing record gives the
        // default tuple and blank cells.
        var cards = (await GetDataListAsync<(int EmployeeId, string IdNumber, string BankName)>(
                "SELECT `EmployeeId`, `IdNumber`, `BankName` FROM `TblEmployeeHr` WHERE `EmployeeId` IN @Ids;", new { Ids = run.Employees.Select(e => e.EmployeeId).DefaultIfEmpty(-1).ToList() }))
            .ToDictionary(x => x.EmployeeId);
        // The role of every component by id; an unknown component falls back to role 0 through
        // GetValueOrDefault.
        var componentsWithRoles = (await GetDataListAsync<(int Id, int SystemRole)>("SELECT `Id`, `SystemRole` FROM `TblPayComponent`;")).ToDictionary(x => x.Id, x => x.SystemRole);

        using var wb = new ClosedXML.Excel.XLWorkbook();
        var ws = wb.Worksheets.Add("Salaries");
        // Twelve columns; the amounts are in columns 7 to 11.
        var headers = new[] { "No.", "Employee code", "Employee name", "ID / Iqama", "Bank", "IBAN", "Basic salary", "Housing allowance", "Other earnings", "Deductions", "Net salary", "Paid by" };
        for (var i = 0; i < headers.Length; i++) { ws.Cell(1, i + 1).Value = headers[i]; ws.Cell(1, i + 1).Style.Font.Bold = true; }

        int row = 2;
        // Sums an employee's earning lines whose component has the given role.
        decimal LineSum(PayrollEmployee e, int role) => e.Lines.Where(l => l.LineType == PayrollLineType.Earning && l.ComponentId != null && componentsWithRoles.GetValueOrDefault(l.ComponentId.Value) == role).Sum(l => l.Amount);
        foreach (var e in run.Employees)
        {
            cards.TryGetValue(e.EmployeeId, out var hr);
            // Basic and housing are taken from the lines as paid, so they are already prorated.
            var basic = LineSum(e, (int)PayComponentRole.Basic);
            var housing = LineSum(e, (int)PayComponentRole.Housing);
            // The running number is the row number less the header row.
            ws.Cell(row, 1).Value = row - 1;
            ws.Cell(row, 2).Value = e.EmployeeCode;
            ws.Cell(row, 3).Value = e.EmployeeName;
            ws.Cell(row, 4).Value = hr.IdNumber;
            ws.Cell(row, 5).Value = e.PaymentMethod == SalaryPaymentMethod.Cash ? "" : hr.BankName;
            ws.Cell(row, 6).Value = e.PaymentMethod == SalaryPaymentMethod.Cash ? "" : e.Iban;
            ws.Cell(row, 7).Value = basic;
            ws.Cell(row, 8).Value = housing;
            // Other earnings is whatever is left after basic and housing, so the three columns
            // always add up to the stored Earnings.
            ws.Cell(row, 9).Value = e.Earnings - basic - housing;
            // The employee's own contribution is shown inside Deductions, so Net = Earnings −
            // Deductions in this sheet.
            ws.Cell(row, 10).Value = e.Deductions + e.EmployeeContribution;
            ws.Cell(row, 11).Value = e.Net;
            ws.Cell(row, 12).Value = HrNames.PaymentMethodName(e.PaymentMethod);
            row++;
        }
        // Math.Max keeps the range from running upward when there are no employees.
        ws.Range(2, 7, Math.Max(2, row - 1), 11).Style.NumberFormat.Format = "#,##0.00";
        ws.Cell(row, 3).Value = "Total";
        // The totals are Excel SUM formulas over the data rows, so they follow any change made to
        // the sheet later.
        for (var col = 7; col <= 11; col++) ws.Cell(row, col).FormulaA1 = $"SUM({ws.Cell(2, col).Address}:{ws.Cell(row - 1, col).Address})";
        ws.Row(row).Style.Font.Bold = true;
        ws.Columns().AdjustToContents();

        using var ms = new MemoryStream();
        wb.SaveAs(ms);
        return new PayrollFile { FileName = $"Salaries {run.FullVchNo} {run.PeriodName}.xlsx", ContentBase64 = Convert.ToBase64String(ms.ToArray()) };
    }

    #endregion

    #region Register and payroll cost

    /// <summary>
    /// Lists one row per employee per posted run within the month range and the allowed branches,
    /// optionally for one branch.
    /// </summary>
    public async Task<List<PayrollRegisterRow>> GetRegisterAsync(PayrollReportFilter f, List<int> branchIds)
    {
        // A month becomes year × 100 + month, so months compare in order across years: December of
        // one year (yyyy12) is below January of the next.
        var from = f.FromYear * 100 + f.FromMonth;
        var to = f.ToYear * 100 + f.ToMonth;
        if (to < from) throw new InvalidOperationException("The end month is before the start month.");
        // Only Posted runs are included. InsurableWage is the largest line Quantity among the
        // listed line types, and 0 when there is none; Calculate writes the capped wage into the
        // Quantity of the contribution lines.
        return (await GetDataListAsync<PayrollRegisterRow>($"""
            SELECT r.`Id` AS RunId, r.`FullVchNo`, r.`PeriodYear`, r.`PeriodMonth`, b.`Name` AS BranchName, pe.`EmployeeId`, e.`Code` AS EmployeeCode, e.`Name` AS EmployeeName,
                   h.`IdNumber`, h.`SocialInsuranceNo`, COALESCE(h.`SocialInsuranceScheme`, 0) AS SocialInsuranceScheme, pe.`PaidDays`, pe.`UnpaidDays`, pe.`Earnings`, pe.`Deductions`,
                   pe.`EmployeeContribution`, pe.`EmployerContribution`, pe.`Net`, pe.`Paid`,
                   COALESCE((SELECT MAX(l.`Quantity`) FROM `TblPayrollLine` l WHERE l.`PayrollEmployeeId` = pe.`Id` AND l.`LineType` IN (3, 4)), 0) AS InsurableWage
            FROM `TblPayrollEmployee` pe INNER JOIN `TblPayrollRun` r ON r.`Id` = pe.`RunId` INNER JOIN `TblBranch` b ON b.`Id` = r.`BranchId`
            INNER JOIN `TblEmployee` e ON e.`Id` = pe.`EmployeeId` LEFT JOIN `TblEmployeeHr` h ON h.`EmployeeId` = pe.`EmployeeId`
            WHERE r.`Status` = @Posted AND r.`BranchId` IN @BranchIds {(f.BranchId > 0 ? "AND r.`BranchId` = @BranchId" : "")}
              AND r.`PeriodYear` * 100 + r.`PeriodMonth` BETWEEN @From AND @To
            ORDER BY r.`PeriodYear`, r.`PeriodMonth`, b.`Name`, e.`Name`;
            """, new { Posted = (int)PayrollRunStatus.Posted, BranchIds = OrNone(branchIds), f.BranchId, From = from, To = to})).ToList();
    }

    /// <summary>
    /// The register as a spreadsheet.
    /// </summary>
    public async Task<PayrollFile> BuildRegisterExcelAsync(PayrollReportFilter f, List<int> branchIds)
    {
        // Uses the same filter and rules as GetRegisterAsync, so an invalid month range fails here
        // as well.
        var rows = await GetRegisterAsync(f, branchIds);
        using var wb = new ClosedXML.Excel.XLWorkbook();
        var ws = wb.Worksheets.Add("Payroll register");
        var headers = new[] { "Month", "Payroll", "Branch", "Code", "Employee", "ID / Iqama", "Social insurance", "Insurance no.", "Insurable wage", "Paid days", "Unpaid days", "Earnings", "Deductions", "Employee contribution", "Employer contribution", "Net", "Paid", "Still to pay" };
        for (var i = 0; i < headers.Length; i++) { ws.Cell(1, i + 1).Value = headers[i]; ws.Cell(1, i + 1).Style.Font.Bold = true; }
        int row = 2;
        foreach (var r in rows)
        {
            // The last column is the amount still to pay, Net − Paid.
            var cells = new object[] { r.PeriodName, r.FullVchNo, r.BranchName ?? "", r.EmployeeCode ?? "", r.EmployeeName, r.IdNumber ?? "", HrNames.SchemeName(r.SocialInsuranceScheme), r.SocialInsuranceNo ?? "", r.InsurableWage, r.PaidDays, r.UnpaidDays, r.Earnings, r.Deductions, r.EmployeeContribution, r.EmployerContribution, r.Net, r.Paid, r.Net - r.Paid };
            // Decimals are written as numbers and strings as text; any other value is written as
            // its ToString text.
            for (var i = 0; i < cells.Length; i++)
                ws.Cell(row, i + 1).Value = cells[i] switch { decimal d => d, string s => s, _ => cells[i].ToString() };
            row++;
        }
        // The amount columns 9 to 18 are formatted only when there are rows, so the range never
        // runs above the header.
        if (rows.Count > 0) ws.Range(2, 9, row - 1, 18).Style.NumberFormat.Format = "#,##0.00";
        // The header row stays in view while scrolling.
        ws.SheetView.FreezeRows(1);
        ws.Columns().AdjustToContents();
        using var ms = new MemoryStream();
        wb.SaveAs(ms);
        return new PayrollFile { FileName = $"Payroll register {f.FromYear}-{f.FromMonth:00} to {f.ToYear}-{f.ToMonth:00}.xlsx", ContentBase64 = Convert.ToBase64String(ms.ToArray()) };
    }

    #endregion
}
