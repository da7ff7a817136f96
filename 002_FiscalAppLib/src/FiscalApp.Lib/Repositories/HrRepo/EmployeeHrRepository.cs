/*
 * Reads and writes an employee's HR and payroll record, which sits beside the basic employee row,
 * and reports on it. Every read and write takes the caller's allowed branch ids, and people with
 * no branch are visible to all callers. GetListAsync and GetExpiringAsync build filtered SQL over
 * the employee, HR and lookup tables. GetFileAsync loads one file with its full pay history and
 * the pay in force today. SaveFileAsync first normalizes and checks the input through Validate,
 * then does the access, uniqueness, pay and subscription checks, and only then writes the person,
 * HR row and changed pay lines in one transaction.
 */
using Dapper;
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models;
using FiscalApp.Models.HrModels;
using System.Data;

namespace FiscalApp.Lib.Repositories.HrRepo
{
    /// <summary>
    /// The HR & payroll people file (<c>TblEmployeeHr</c>, <c>TblEmployeePay</c>), attached to the person's existing
    /// <c>TblEmployee</c> row.
    /// </summary>
    public class EmployeeHrRepository : MasterBase, IEmployeeHrRepository
    {
        public EmployeeHrRepository(ITenantContext tenantContext) : base(tenantContext) { }

        /// <summary>People not assigned to any branch are company-wide and visible to every caller.</summary>
        private const string BranchFilter = "(h.`BranchId` IS NULL OR h.`BranchId` IN @BranchIds)";

        /// <summary>The monthly gross: the sum of the fixed earning components, each at its latest row at or before <c>@On</c>.</summary>
        private const string GrossOnDate = @"
COALESCE((SELECT SUM(p.`Amount`) FROM `TblEmployeePay` p
          INNER JOIN `TblPayComponent` c ON c.`Id` = p.`ComponentId` AND c.`Kind` = 1 AND c.`CalcType` = 1
          WHERE p.`EmployeeId` = e.`Id`
            AND p.`EffectiveFrom` = (SELECT MAX(p2.`EffectiveFrom`) FROM `TblEmployeePay` p2
                                     WHERE p2.`EmployeeId` = p.`EmployeeId` AND p2.`ComponentId` = p.`ComponentId` AND p2.`EffectiveFrom` <= @On)), 0)";

        public async Task<List<HrEmployeeListItem>> GetListAsync(HrEmployeeFilter filter, List<int> branchIds)
        {
            var where = new List<string> { BranchFilter };
            // With leavers excluded, a person must be active and either have no leaving date or
            // one that is today or later, so someone whose leaving date is today still appears.
            if (!filter.IncludeLeft)
                where.Add("e.`IsActive` = 1 AND (h.`LeftDate` IS NULL OR h.`LeftDate` >= CURDATE())");
            if (filter.PayrollOnly) where.Add("h.`InPayroll` = 1");
            // A null, zero or negative branch or department id adds no condition, so 0 from a form
            // means "any".
            if (filter.BranchId is > 0) where.Add("h.`BranchId` = @BranchId");
            if (filter.DepartmentId is > 0) where.Add("h.`DepartmentId` = @DepartmentId");
            // The search is wrapped in % on both sides, so a search for 12 matches any name, code,
            // regional name, ID number or attendance code that contains 12.
            if (!string.IsNullOrWhiteSpace(filter.Search)) where.Add("(e.`Name` LIKE @Search OR e.`Code` LIKE @Search OR h.`RegionalName` LIKE @Search OR h.`IdNumber` LIKE @Search OR h.`AttendanceCode` LIKE @Search)");

            // NextExpiryDate swaps each missing document date for a far-future placeholder, takes
            // the earliest of the three, and then turns the placeholder back into NULL. If only
            // the passport date is set, that date is returned; if none is set, NULL is returned.
            return (await GetDataListAsync<HrEmployeeListItem>($@"
SELECT e.`Id` AS EmployeeId, e.`Code`, e.`Name`, h.`RegionalName`, e.`IsActive`, h.`EmployeeId` IS NOT NULL AS HasHrFile,
       COALESCE(h.`InPayroll`, 0) AS InPayroll, b.`Name` AS BranchName, d.`Name` AS DepartmentName, g.`Name` AS DesignationName,
       n.`Name` AS NationalityName, h.`JoinDate`, h.`LeftDate`,
       {GrossOnDate} AS MonthlyGross,
       NULLIF(LEAST(COALESCE(h.`IdExpiryDate`, '9999-12-31'), COALESCE(h.`PassportExpiryDate`, '9999-12-31'),
                    COALESCE(h.`LabourCardExpiryDate`, '9999-12-31')), '9999-12-31') AS NextExpiryDate
FROM `TblEmployee` e
LEFT JOIN `TblEmployeeHr` h ON h.`EmployeeId` = e.`Id`
LEFT JOIN `TblBranch` b ON b.`Id` = h.`BranchId`
LEFT JOIN `TblDepartment` d ON d.`Id` = h.`DepartmentId`
LEFT JOIN `TblDesignation` g ON g.`Id` = h.`DesignationId`
LEFT JOIN `TblCountries` n ON n.`Id` = h.`NationalityId`
WHERE {string.Join(" AND ", where)}
ORDER BY e.`Name`;",
                new
                {
                    BranchIds = BranchIdsOrNone(branchIds),
                    filter.BranchId,
                    filter.DepartmentId,
                    Search = $"%{filter.Search?.Trim()}%",
                    On = DateTime.Today
                })).ToList();
        }

        /// <summary>An empty list can't go into <c>IN (...)</c>: -1 matches no branch, so only company-wide people remain.</summary>
        private static List<int> BranchIdsOrNone(List<int> branchIds) => branchIds.Count == 0 ? new List<int> { -1 } : branchIds;

        /// <summary>
        /// Returns null when there is no employee row. An employee with no HR row gets a blank
        /// EmployeeHr, so the caller can start a new file. That blank file has no branch and so
        /// always passes the access check.
        /// </summary>
        public async Task<EmployeeHrFile> GetFileAsync(int employeeId, List<int> branchIds)
        {
            var file = await GetDataSingleAsync<EmployeeHrFile>(@"
SELECT `Id` AS EmployeeId, `Name`, `Code`, `Email`, `PhoneNo`, `EmployeeType`, `IsActive`, `Note` FROM `TblEmployee` WHERE `Id` = @Id;",
                new { Id = employeeId });
            if (file == null) return null;

            file.Hr = await GetDataSingleAsync<EmployeeHr>("SELECT * FROM `TblEmployeeHr` WHERE `EmployeeId` = @Id;",
                          new { Id = employeeId }) ?? new EmployeeHr { EmployeeId = employeeId };

            // The HR file is branch-scoped: one this caller can't see isn't theirs to open.
            if (file.Hr.BranchId is > 0 && !branchIds.Contains(file.Hr.BranchId.Value))
                throw new UnauthorizedAccessException("You don't have access to this employee's branch.");

            // The history is newest first, and within one date it follows the component's
            // SortOrder. All rows are kept, including future-dated ones.
            file.PayHistory = (await GetDataListAsync<EmployeePayLine>(@"
SELECT p.`ComponentId`, p.`Amount`, p.`EffectiveFrom`, c.`Name` AS ComponentName, c.`Kind`
FROM `TblEmployeePay` p INNER JOIN `TblPayComponent` c ON c.`Id` = p.`ComponentId`
WHERE p.`EmployeeId` = @Id
ORDER BY p.`EffectiveFrom` DESC, c.`SortOrder`;", new { Id = employeeId })).ToList();

            // The salary as it stands today: for each component the latest row at or before today.
            // (A row later than today is a raise that hasn't come into force yet — it doesn't change the running wage.)
            file.PayEffectiveFrom = DateTime.Today;
            // The pay in force today is built from the history. For example, suppose Basic has
            // rows at 4000 (older) and 4500 (later but not after today), plus a future row at
            // 5000. The future row is filtered out, and the latest remaining row, 4500, is chosen.
            // New objects are built, so editing Pay leaves the PayHistory entries untouched.
            file.Pay = file.PayHistory.Where(p => p.EffectiveFrom <= DateTime.Today)
                                      .GroupBy(p => p.ComponentId).Select(g => g.OrderByDescending(p => p.EffectiveFrom).First())
                                      .Select(p => new EmployeePayLine { ComponentId = p.ComponentId, Amount = p.Amount, EffectiveFrom = p.EffectiveFrom, ComponentName = p.ComponentName, Kind = p.Kind })
                                      .ToList();
            return file;
        }

        /// <summary>
        /// Saves the personal/employment/bank fields (new employee or edit) and writes a pay line dated
        /// <c>PayEffectiveFrom</c> wherever the amount changed.
        /// </summary>
        public async Task<int> SaveFileAsync(EmployeeHrFile file, int userId, List<int> branchIds)
        {
            // Validate runs first and rewrites the file in place. The checks below therefore see
            // the cleaned values: an email that is only whitespace becomes null, and the
            // uniqueness check is skipped for it.
            Validate(file);
            var hr = file.Hr;

            // The connection is opened explicitly because BeginTransaction further down needs an
            // open connection.
            using var cn = DapperConnection();
            if (cn.State != ConnectionState.Open) cn.Open();
            if (file.EmployeeId > 0)
            {
                // Two branch checks are needed. This one stops a caller from editing someone
                // currently in a branch they can't see. The next one stops a caller from moving
                // anyone into such a branch.
                var existingBranch = await cn.ExecuteScalarAsync<int?>("SELECT `BranchId` FROM `TblEmployeeHr` WHERE `EmployeeId` = @Id;", new { Id = file.EmployeeId });
                if (existingBranch is > 0 && !branchIds.Contains(existingBranch.Value))
                    throw new UnauthorizedAccessException("You don't have access to this employee's branch.");
            }
            if (hr.BranchId is > 0 && !branchIds.Contains(hr.BranchId.Value))
                throw new UnauthorizedAccessException("You don't have access to that branch.");

            // The email is unique among employees, and the attendance code across the HR files.
            if (!string.IsNullOrWhiteSpace(file.Email) &&
                await cn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM `TblEmployee` WHERE `Email` = @Email AND `Id` <> @Id;",
                    new { file.Email, Id = file.EmployeeId }) > 0)
                throw new InvalidOperationException($"An employee with email '{file.Email}' already exists.");
            // AttendanceCode has already been cleaned, so a blank code is null here and is not
            // checked for uniqueness.
            if (hr.AttendanceCode != null &&
                await cn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM `TblEmployeeHr` WHERE `AttendanceCode` = @Code AND `EmployeeId` <> @Id;",
                    new { Code = hr.AttendanceCode, Id = file.EmployeeId }) > 0)
                throw new InvalidOperationException($"Another employee has the attendance code {hr.AttendanceCode}.");

            // Pay lines must name a catalogue component without a calculation rule: a slip is arithmetic, not free text.
            var components = (await cn.QueryAsync<PayComponent>("SELECT * FROM `TblPayComponent`;")).ToDictionary(c => c.Id);
            // If a component id is not in the catalogue, TryGetValue fails and the throw happens
            // before component is used. That means the negative-amount check only ever reads a
            // real component.
            foreach (var line in file.Pay)
            {
                if (!components.TryGetValue(line.ComponentId, out var component) || component.CalcType != PayCalcType.Fixed)
                    throw new InvalidOperationException("Only fixed monthly components belong in the salary structure.");
                if (line.Amount < 0) throw new InvalidOperationException($"{component.Name} can't be negative.");
            }

            // A working employee must have a basic salary.
            if (hr.InPayroll && !file.Pay.Any(p => p.Amount > 0 && components[p.ComponentId].SystemRole == PayComponentRole.Basic))
                throw new InvalidOperationException("An employee in payroll needs a basic salary.");

            // Enforce the subscription's employee-count cap when this save would leave the employee active.
            await SubscriptionLimitGuard.EnsureEmployeeSlotAsync(cn, null, tenantContext.MaxEmployeeLimit, file.EmployeeId,
                willCount: file.IsActive && (hr.LeftDate == null || hr.LeftDate.Value.Date >= DateTime.Today));

            // The transaction begins only after every check has passed. The person row, HR row and
            // pay lines are then written together or not at all.
            using var transaction = cn.BeginTransaction();
            try
            {
                // IsSalesMan is not taken from input. It is derived from EmployeeType so the two
                // columns always agree.
                var person = new
                {
                    Id = file.EmployeeId, file.Name, file.Code, file.Email, file.PhoneNo, EmployeeType = (int)file.EmployeeType,
                    IsSalesMan = file.EmployeeType == EmployeeType.Sales, file.IsActive, file.Note, UserId = userId
                };
                // An EmployeeId of 0 means a new person. LAST_INSERT_ID gives the new id, which is
                // written back to file.EmployeeId so the HR row and pay lines attach to it and so
                // it can be returned.
                if (file.EmployeeId == 0)
                    file.EmployeeId = await cn.ExecuteScalarAsync<int>(@"
INSERT INTO `TblEmployee` (`Name`, `Code`, `Email`, `PhoneNo`, `EmployeeType`, `IsSalesMan`, `IsActive`, `Note`, `UserIdAdd`)
VALUES (@Name, @Code, @Email, @PhoneNo, @EmployeeType, @IsSalesMan, @IsActive, @Note, @UserId);
SELECT LAST_INSERT_ID();", person, transaction);
                else
                    await cn.ExecuteAsync(@"
UPDATE `TblEmployee` SET `Name` = @Name, `Code` = @Code, `Email` = @Email, `PhoneNo` = @PhoneNo, `EmployeeType` = @EmployeeType,
    `IsSalesMan` = @IsSalesMan, `IsActive` = @IsActive, `Note` = @Note, `UserIdModify` = @UserId
WHERE `Id` = @Id;", person, transaction);

                hr.EmployeeId = file.EmployeeId;
                // The HR row is upserted. If a row with the same key already exists, every column
                // except EmployeeId is replaced from the input. Enum values are cast to int for
                // storage.
                await cn.ExecuteAsync(@"
INSERT INTO `TblEmployeeHr` (`EmployeeId`, `RegionalName`, `NationalityId`, `Gender`, `DateOfBirth`, `BranchId`, `DepartmentId`, `DesignationId`,
    `ProjectId`, `JoinDate`, `ContractType`, `ContractEndDate`, `ProbationEndDate`, `IdNumber`, `IdExpiryDate`, `PassportNo`, `PassportExpiryDate`,
    `LabourCardNo`, `LabourCardExpiryDate`, `InPayroll`, `PaymentMethod`, `BankName`, `BankRoutingCode`, `Iban`, `SocialInsuranceScheme`,
    `SocialInsuranceNo`, `AttendanceCode`, `ShiftStart`, `ShiftEnd`, `LeftDate`, `LeftReason`)
VALUES (@EmployeeId, @RegionalName, @NationalityId, @Gender, @DateOfBirth, @BranchId, @DepartmentId, @DesignationId,
    @ProjectId, @JoinDate, @ContractType, @ContractEndDate, @ProbationEndDate, @IdNumber, @IdExpiryDate, @PassportNo, @PassportExpiryDate,
    @LabourCardNo, @LabourCardExpiryDate, @InPayroll, @PaymentMethod, @BankName, @BankRoutingCode, @Iban, @SocialInsuranceScheme,
    @SocialInsuranceNo, @AttendanceCode, @ShiftStart, @ShiftEnd, @LeftDate, @LeftReason)
ON DUPLICATE KEY UPDATE
    `RegionalName` = VALUES(`RegionalName`), `NationalityId` = VALUES(`NationalityId`), `Gender` = VALUES(`Gender`), `DateOfBirth` = VALUES(`DateOfBirth`),
    `BranchId` = VALUES(`BranchId`), `DepartmentId` = VALUES(`DepartmentId`), `DesignationId` = VALUES(`DesignationId`), `ProjectId` = VALUES(`ProjectId`),
    `JoinDate` = VALUES(`JoinDate`), `ContractType` = VALUES(`ContractType`), `ContractEndDate` = VALUES(`ContractEndDate`),
    `ProbationEndDate` = VALUES(`ProbationEndDate`), `IdNumber` = VALUES(`IdNumber`), `IdExpiryDate` = VALUES(`IdExpiryDate`),
    `PassportNo` = VALUES(`PassportNo`), `PassportExpiryDate` = VALUES(`PassportExpiryDate`), `LabourCardNo` = VALUES(`LabourCardNo`),
    `LabourCardExpiryDate` = VALUES(`LabourCardExpiryDate`), `InPayroll` = VALUES(`InPayroll`), `PaymentMethod` = VALUES(`PaymentMethod`),
    `BankName` = VALUES(`BankName`), `BankRoutingCode` = VALUES(`BankRoutingCode`), `Iban` = VALUES(`Iban`),
    `SocialInsuranceScheme` = VALUES(`SocialInsuranceScheme`), `SocialInsuranceNo` = VALUES(`SocialInsuranceNo`),
    `AttendanceCode` = VALUES(`AttendanceCode`), `ShiftStart` = VALUES(`ShiftStart`), `ShiftEnd` = VALUES(`ShiftEnd`),
    `LeftDate` = VALUES(`LeftDate`), `LeftReason` = VALUES(`LeftReason`);",
                    new
                    {
                        hr.EmployeeId, hr.RegionalName, hr.NationalityId, hr.Gender, hr.DateOfBirth, hr.BranchId, hr.DepartmentId, hr.DesignationId,
                        hr.ProjectId, hr.JoinDate, ContractType = (int)hr.ContractType, hr.ContractEndDate, hr.ProbationEndDate, hr.IdNumber, hr.IdExpiryDate,
                        hr.PassportNo, hr.PassportExpiryDate, hr.LabourCardNo, hr.LabourCardExpiryDate, hr.InPayroll, PaymentMethod = (int)hr.PaymentMethod,
                        hr.BankName, hr.BankRoutingCode, hr.Iban, SocialInsuranceScheme = (int)hr.SocialInsuranceScheme, hr.SocialInsuranceNo,
                        hr.AttendanceCode, hr.ShiftStart, hr.ShiftEnd, hr.LeftDate, hr.LeftReason
                    }, transaction);

                // SavePayAsync uses the same connection and transaction, so salary changes commit
                // or roll back together with the person and HR rows.
                await SavePayAsync(cn, transaction, file, userId);
                transaction.Commit();
                return file.EmployeeId;
            }
            catch
            {
                // Any failure rolls back all three writes, and the rethrow keeps the original
                // exception and stack for the caller.
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Writes pay lines where the salary changed: a changed amount becomes a row dated <c>PayEffectiveFrom</c> (replacing
        /// a row of that same date), a component dropped from the structure gets a 0 line, and unchanged amounts are left alone.
        /// </summary>
        private static async Task SavePayAsync(IDbConnection cn, IDbTransaction transaction, EmployeeHrFile file, int userId)
        {
            // The comparison base is the pay in force on PayEffectiveFrom, not today. Only the
            // date part is used, so a time of day cannot create a second row for the same day.
            var from = file.PayEffectiveFrom.Date;
            var inForce = (await cn.QueryAsync<(int ComponentId, decimal Amount)>(@"
SELECT p.`ComponentId`, p.`Amount` FROM `TblEmployeePay` p
WHERE p.`EmployeeId` = @Id AND p.`EffectiveFrom` = (SELECT MAX(p2.`EffectiveFrom`) FROM `TblEmployeePay` p2
    WHERE p2.`EmployeeId` = p.`EmployeeId` AND p2.`ComponentId` = p.`ComponentId` AND p2.`EffectiveFrom` <= @From);",
                new { Id = file.EmployeeId, From = from }, transaction)).ToDictionary(p => p.ComponentId, p => p.Amount);
            // If a component appears more than once, the last line wins. Amounts are rounded to 4
            // decimals before being compared with the stored values.
            var wanted = file.Pay.GroupBy(p => p.ComponentId).ToDictionary(g => g.Key, g => Math.Round(g.Last().Amount, 4));

            // A component left off the page is zeroed, provided there is something to zero —
            // no one gets a line spelling out "no housing allowance" when none ever existed.
            foreach (var componentId in inForce.Keys.Where(id => !wanted.ContainsKey(id) && inForce[id] != 0).ToList())
                wanted[componentId] = 0;

            // A line is written only when it would change something. Worked example: in force is
            // Basic 5000 and Housing 1000, and the page has Basic 5500 and a new Transport 0.
            // Housing is missing from the page and non-zero, so it was set to 0 above. Basic is
            // written because 5500 differs from 5000. Housing is written as 0 because 0 differs
            // from 1000. Transport is skipped because it is not in force and its amount is 0.
            foreach (var (componentId, amount) in wanted)
            {
                if (inForce.TryGetValue(componentId, out var current) ? current == amount : amount == 0) continue;
                // If a row already exists for this employee, component and date, its amount and
                // author are overwritten. Saving twice on the same effective date therefore
                // changes that row instead of adding another.
                await cn.ExecuteAsync(@"
INSERT INTO `TblEmployeePay` (`EmployeeId`, `ComponentId`, `Amount`, `EffectiveFrom`, `UserIdAdd`)
VALUES (@EmployeeId, @ComponentId, @Amount, @From, @UserId)
ON DUPLICATE KEY UPDATE `Amount` = VALUES(`Amount`), `UserIdAdd` = VALUES(`UserIdAdd`);",
                    new { file.EmployeeId, ComponentId = componentId, Amount = amount, From = from, UserId = userId }, transaction);
            }
        }

        /// <summary>
        /// Blank or whitespace-only text becomes null; anything else is trimmed.
        /// </summary>
        private static string? Clean(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

        /// <summary>
        /// Validate normalizes the file in place and throws InvalidOperationException at the first
        /// rule broken. Invalid optional values are quietly reset to null or to a default rather
        /// than rejected. Only a missing name, inconsistent dates, inconsistent hours, missing
        /// payroll details or a malformed IBAN cause an error.
        /// </summary>
        private static void Validate(EmployeeHrFile file)
        {
            file.Name = file.Name?.Trim() ?? "";
            if (file.Name.Length == 0) throw new InvalidOperationException("Enter the employee's name.");
            file.Code = Clean(file.Code);
            file.Email = Clean(file.Email);
            file.PhoneNo = Clean(file.PhoneNo);
            // An undefined EmployeeType, for example an out-of-range number sent by a form, falls
            // back to General instead of failing.
            if (!Enum.IsDefined(file.EmployeeType)) file.EmployeeType = EmployeeType.General;

            var hr = file.Hr;
            hr.RegionalName = Clean(hr.RegionalName);
            // Any gender value other than exactly "M" or "F" is stored as null.
            hr.Gender = hr.Gender is "M" or "F" ? hr.Gender : null;
            hr.IdNumber = Clean(hr.IdNumber);
            hr.PassportNo = Clean(hr.PassportNo);
            hr.LabourCardNo = Clean(hr.LabourCardNo);
            hr.BankName = Clean(hr.BankName);
            hr.BankRoutingCode = Clean(hr.BankRoutingCode);
            // Spaces are removed and letters upper-cased before the IBAN checks below. For
            // example, "ae12 34" becomes "AE1234".
            hr.Iban = Clean(hr.Iban)?.Replace(" ", "").ToUpperInvariant();
            hr.SocialInsuranceNo = Clean(hr.SocialInsuranceNo);
            hr.AttendanceCode = Clean(hr.AttendanceCode);
            hr.LeftReason = Clean(hr.LeftReason);
            // Ids of zero or below become null. A zero branch therefore makes the person
            // company-wide, and it also trips the payroll branch rule below.
            if (hr.BranchId is <= 0) hr.BranchId = null;
            if (hr.DepartmentId is <= 0) hr.DepartmentId = null;
            if (hr.DesignationId is <= 0) hr.DesignationId = null;
            if (hr.ProjectId is <= 0) hr.ProjectId = null;
            if (hr.NationalityId is <= 0) hr.NationalityId = null;
            if (!Enum.IsDefined(hr.ContractType)) hr.ContractType = HrContractType.OpenEnded;
            if (!Enum.IsDefined(hr.PaymentMethod)) hr.PaymentMethod = SalaryPaymentMethod.BankTransfer;
            if (!Enum.IsDefined(hr.SocialInsuranceScheme)) hr.SocialInsuranceScheme = SocialInsuranceScheme.None;
            // An open-ended contract never keeps an end date. This also keeps such contracts out
            // of the expiry report.
            if (hr.ContractType == HrContractType.OpenEnded) hr.ContractEndDate = null;
            // These date checks run only when both dates are present, so a missing join date never
            // blocks a leaving date or a contract end date.
            if (hr.LeftDate != null && hr.JoinDate != null && hr.LeftDate < hr.JoinDate)
                throw new InvalidOperationException("The leaving date is before the joining date.");
            if (hr.ContractEndDate != null && hr.JoinDate != null && hr.ContractEndDate < hr.JoinDate)
                throw new InvalidOperationException("The contract ends before the joining date.");
            // The hours must be given together or not at all. Equal start and end times are
            // rejected as well, so a shift cannot run through midnight.
            if ((hr.ShiftStart == null) != (hr.ShiftEnd == null))
                throw new InvalidOperationException("Enter both the start and the end of the employee's working hours, or neither.");
            if (hr.ShiftStart != null && hr.ShiftEnd != null && hr.ShiftEnd <= hr.ShiftStart)
                throw new InvalidOperationException("The working hours must end after they start.");
            // Payroll needs a joining date and a branch. It also needs an IBAN unless the payment
            // method is cash.
            if (hr.InPayroll)
            {
                if (hr.JoinDate == null) throw new InvalidOperationException("An employee in payroll needs a joining date.");
                if (hr.BranchId == null) throw new InvalidOperationException("An employee in payroll needs a branch: the salary is posted to it.");
                if (hr.PaymentMethod != SalaryPaymentMethod.Cash && hr.Iban == null)
                    throw new InvalidOperationException("Enter the IBAN (or the salary card number), or pay the employee in cash.");
            }
            // IBAN sanity check for bank transfers: guards against a mistyped account.
            if (hr.Iban != null && hr.PaymentMethod == SalaryPaymentMethod.BankTransfer)
            {
                // The country-specific length checks run before the 34-character limit. An IBAN
                // starting "SA" must be exactly 24 characters, and one starting "AE" exactly 23.
                // Any other prefix only has to be 34 characters or fewer.
                if (!hr.Iban.All(char.IsLetterOrDigit)) throw new InvalidOperationException("The IBAN can only have letters and digits.");
                if (hr.Iban.StartsWith("SA") && hr.Iban.Length != 24) throw new InvalidOperationException("A Saudi IBAN has 24 characters (SA and 22 digits).");
                if (hr.Iban.StartsWith("AE") && hr.Iban.Length != 23) throw new InvalidOperationException("A UAE IBAN has 23 characters (AE and 21 digits).");
                if (hr.Iban.Length > 34) throw new InvalidOperationException("An IBAN has at most 34 characters.");
            }
            if (hr.LabourCardNo != null && hr.LabourCardNo.Length > 30) throw new InvalidOperationException("The labour card number is too long.");
        }

        /// <summary>
        /// The licensed count is taken on a separate connection that is disposed of when the method
        /// returns.
        /// </summary>
        public async Task<int> CountLicensedAsync()
        {
            using var cn = DapperConnection();
            return await SubscriptionLimitGuard.CountEmployeesAsync(cn);
        }

        public async Task<List<HrDocumentExpiry>> GetExpiringAsync(int days, List<int> branchIds)
        {
            // A negative window, or one over 3650 days, falls back to 60 days. For example, days =
            // -5 becomes 60.
            if (days is < 0 or > 3650) days = 60;
            // Each document type is a separate SELECT joined with UNION ALL, so one person can
            // appear up to four times, once per dated document. There is no lower bound on the
            // date, so documents that have already expired are listed too. Only active people with
            // no leaving date are included.
            var rows = (await GetDataListAsync<HrDocumentExpiry>($@"
SELECT * FROM (
    SELECT e.`Id` AS EmployeeId, e.`Code`, e.`Name`, b.`Name` AS BranchName, 'ID / Iqama' AS Document, h.`IdNumber` AS Number, h.`IdExpiryDate` AS ExpiryDate
    FROM `TblEmployeeHr` h INNER JOIN `TblEmployee` e ON e.`Id` = h.`EmployeeId` LEFT JOIN `TblBranch` b ON b.`Id` = h.`BranchId`
    WHERE h.`IdExpiryDate` IS NOT NULL AND e.`IsActive` = 1 AND h.`LeftDate` IS NULL AND (h.`BranchId` IS NULL OR h.`BranchId` IN @BranchIds)
    UNION ALL
    SELECT e.`Id`, e.`Code`, e.`Name`, b.`Name`, 'Passport', h.`PassportNo`, h.`PassportExpiryDate`
    FROM `TblEmployeeHr` h INNER JOIN `TblEmployee` e ON e.`Id` = h.`EmployeeId` LEFT JOIN `TblBranch` b ON b.`Id` = h.`BranchId`
    WHERE h.`PassportExpiryDate` IS NOT NULL AND e.`IsActive` = 1 AND h.`LeftDate` IS NULL AND (h.`BranchId` IS NULL OR h.`BranchId` IN @BranchIds)
    UNION ALL
    SELECT e.`Id`, e.`Code`, e.`Name`, b.`Name`, 'Labour card / work permit', h.`LabourCardNo`, h.`LabourCardExpiryDate`
    FROM `TblEmployeeHr` h INNER JOIN `TblEmployee` e ON e.`Id` = h.`EmployeeId` LEFT JOIN `TblBranch` b ON b.`Id` = h.`BranchId`
    WHERE h.`LabourCardExpiryDate` IS NOT NULL AND e.`IsActive` = 1 AND h.`LeftDate` IS NULL AND (h.`BranchId` IS NULL OR h.`BranchId` IN @BranchIds)
    UNION ALL
    SELECT e.`Id`, e.`Code`, e.`Name`, b.`Name`, 'Contract', NULL, h.`ContractEndDate`
    FROM `TblEmployeeHr` h INNER JOIN `TblEmployee` e ON e.`Id` = h.`EmployeeId` LEFT JOIN `TblBranch` b ON b.`Id` = h.`BranchId`
    WHERE h.`ContractEndDate` IS NOT NULL AND e.`IsActive` = 1 AND h.`LeftDate` IS NULL AND (h.`BranchId` IS NULL OR h.`BranchId` IN @BranchIds)
) x
WHERE x.ExpiryDate <= DATE_ADD(CURDATE(), INTERVAL @Days DAY)
ORDER BY x.ExpiryDate, x.Name;",
                    new { BranchIds = BranchIdsOrNone(branchIds), Days = days })).ToList();
            // DaysLeft is counted from today and is negative for lapsed documents. A contract that
            // ended 10 days ago shows -10, and one ending today shows 0.
            foreach (var r in rows) r.DaysLeft = (r.ExpiryDate.Date - DateTime.Today).Days;
            return rows;
        }
    }
}
