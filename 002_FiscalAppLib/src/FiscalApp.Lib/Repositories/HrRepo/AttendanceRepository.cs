/*
 * Keeps time-clock attendance for employees. Clocks are known by serial number, and punches arrive
 * from a clock, from an Excel sheet or by hand. Each punch is stored under the attendance code it
 * carried and linked to the employee who holds that code. After punches are added, removed or
 * relinked, RecalculateTouchedAsync or RecalculateDaysAsync rebuilds the day rows from the
 * punches, the payroll settings, public holidays and each employee's shift, skipping days marked
 * as manual. ApplyTimes is where worked, late and overtime minutes are computed, both for rebuilt
 * days and for days set by hand. Branch lists passed by the caller limit which employees are read
 * or changed.
 */
using ClosedXML.Excel;
using Dapper;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models.HrModels;
using System.Data;
using System.Globalization;

namespace FiscalApp.Lib.Repositories.HrRepo
{
    /// <summary>
    /// Attendance: the clocks (<c>TblAttendanceDevice</c>), every punch as it arrived (<c>TblAttendancePunch</c>) and the
    /// day each employee had (<c>TblAttendanceDay</c>), read from the punches against the working hours of the payroll
    /// settings. A day set by hand (<c>IsManual</c>) is left alone when the punches are read again.
    /// </summary>
    public class AttendanceRepository : MasterBase, IAttendanceRepository
    {
        // TblAttendancePunch.Source
        private const int SourceClock = 1;
        private const int SourceExcel = 3;
        /// <summary>
        /// Punch sources as stored in the Source column; DeletePunchAsync removes only punches with
        /// SourceManual.
        /// </summary>
        private const int SourceManual = 4;

        public AttendanceRepository(ITenantContext tenantContext) : base(tenantContext) { }

        /// <summary>People not assigned to any branch are company-wide and visible to every caller.</summary>
        private const string BranchFilter = "(h.`BranchId` IS NULL OR h.`BranchId` IN @BranchIds)";

        /// <summary>An empty list can't go into <c>IN (...)</c>: -1 matches no branch, so only company-wide people remain.</summary>
        private static List<int> BranchIdsOrNone(List<int> branchIds) => branchIds.Count == 0 ? new List<int> { -1 } : branchIds;

        /// <summary>
        /// Blank or whitespace-only text becomes null and anything else is trimmed, so optional
        /// serials, notes and codes are stored as NULL when left blank.
        /// </summary>
        private static string? Clean(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

        #region Devices

        /// <summary>
        /// The LEFT JOIN keeps clocks with no branch, whose BranchName comes back null; callers
        /// append their own WHERE or ORDER BY and the closing semicolon.
        /// </summary>
        private const string DeviceSql = @"
SELECT d.*, b.`Name` AS BranchName FROM `TblAttendanceDevice` d LEFT JOIN `TblBranch` b ON b.`Id` = d.`BranchId`";

        public async Task<List<AttendanceDevice>> GetDevicesAsync()
        {
            return (await GetDataListAsync<AttendanceDevice>(DeviceSql + " ORDER BY d.`Name`;")).ToList();
        }

        public async Task<AttendanceDevice?> GetDeviceAsync(int id)
        {
            return await GetDataSingleAsync<AttendanceDevice>(DeviceSql + " WHERE d.`Id` = @Id;", new { Id = id });
        }

        public async Task<int> SaveDeviceAsync(AttendanceDevice device)
        {
            // A null name becomes empty, so the check below rejects both a null and a blank name.
            device.Name = device.Name?.Trim() ?? "";
            if (device.Name.Length == 0) throw new InvalidOperationException("Enter the clock's name.");
            // Any connection type other than 1 or 2 is set to 1, which is the type that requires a
            // serial number below.
            if (device.ConnectionType is not (1 or 2)) device.ConnectionType = 1;
            // The serial is how a clock that sends to Fiscal is recognised, written as the device route keeps it.
            device.SerialNo = Clean(device.SerialNo)?.ToUpperInvariant();
            // Only connection type 1 must have a serial; a type 2 clock may keep a null serial and
            // is then left out of the duplicate check.
            if (device.ConnectionType == 1 && device.SerialNo == null)
                throw new InvalidOperationException("Enter the clock's serial number.");
            // A branch id of zero or less is stored as NULL, which makes the clock company-wide.
            if (device.BranchId is <= 0) device.BranchId = null;

            // Excluding the clock's own Id lets an existing clock be saved with its unchanged
            // serial; a new clock has Id 0, so every other row counts.
            if (device.SerialNo != null &&
                await ExecuteScalarAsync<int>("SELECT COUNT(*) FROM `TblAttendanceDevice` WHERE `SerialNo` = @SerialNo AND `Id` <> @Id;",
                    new { device.SerialNo, device.Id }) > 0)
                throw new InvalidOperationException($"Another clock has the serial number {device.SerialNo}.");

            var p = new { device.Id, device.Name, device.ConnectionType, device.SerialNo, device.BranchId, device.IsActive };
            // Id 0 means a new clock: the insert returns LAST_INSERT_ID() as its id, while an
            // update returns the id it was given.
            if (device.Id == 0)
                return await ExecuteScalarAsync<int>(@"
INSERT INTO `TblAttendanceDevice` (`Name`, `ConnectionType`, `SerialNo`, `BranchId`, `IsActive`)
VALUES (@Name, @ConnectionType, @SerialNo, @BranchId, @IsActive);
SELECT LAST_INSERT_ID();", p);

            await ExecuteAsync(@"
UPDATE `TblAttendanceDevice` SET `Name` = @Name, `ConnectionType` = @ConnectionType, `SerialNo` = @SerialNo, `BranchId` = @BranchId,
    `IsActive` = @IsActive
WHERE `Id` = @Id;", p);
            return device.Id;
        }

        /// <summary>The punches the clock sent stay; they only lose the link to it.</summary>
        public async Task DeleteDeviceAsync(int id)
        {
            await ExecuteAsync("DELETE FROM `TblAttendanceDevice` WHERE `Id` = @Id;", new { Id = id });
        }

        public async Task<int?> FindActiveDeviceAsync(string serialNo)
        {
            // A blank serial never matches; otherwise it is trimmed and upper-cased the way
            // SaveDeviceAsync stores it, and only an active clock's id is returned, else null.
            if (string.IsNullOrWhiteSpace(serialNo)) return null;
            return await ExecuteScalarAsync<int?>("SELECT `Id` FROM `TblAttendanceDevice` WHERE `SerialNo` = @SerialNo AND `IsActive` = 1;",
                new { SerialNo = serialNo.Trim().ToUpperInvariant() });
        }

        public async Task TouchDeviceAsync(int deviceId)
        {
            // LastContactAt comes from the database clock in UTC, not from the application's time.
            await ExecuteAsync("UPDATE `TblAttendanceDevice` SET `LastContactAt` = UTC_TIMESTAMP() WHERE `Id` = @Id;", new { Id = deviceId });
        }

        /// <summary>
        /// Stores what a clock sent, matched to the employee with that attendance code; a punch the clock sends again is
        /// kept once. The days of the employees punched are read again. Returns the number of new punches.
        /// </summary>
        public async Task<int> AddDevicePunchesAsync(int deviceId, List<(string deviceUserId, DateTime punchTime, PunchDirection direction)> punches)
        {
            // Lines without a user code are dropped first; if none remain, nothing is opened or
            // written and 0 is returned.
            var rows = punches.Where(p => !string.IsNullOrWhiteSpace(p.deviceUserId)).ToList();
            if (rows.Count == 0) return 0;

            using var cn = DapperConnection();
            // BeginTransaction below needs an open connection, so it is opened explicitly.
            if (cn.State != ConnectionState.Open) cn.Open();
            // The code map is read once, before the transaction; a code with no holder is still
            // stored, with a null EmployeeId, so RematchEmployeeAsync can claim it later.
            var codes = await CodesAsync(cn);

            int added = 0;
            var touched = new List<(int EmployeeId, DateTime Date)>();
            using (var transaction = cn.BeginTransaction())
            {
                try
                {
                    foreach (var (deviceUserId, punchTime, direction) in rows)
                    {
                        var code = deviceUserId.Trim();
                        int? employeeId = codes.TryGetValue(code, out var e) ? e.EmployeeId : null;
                        // InsertPunchAsync returns 0 when the row is ignored as a duplicate; such
                        // a punch is neither counted nor used to rebuild a day.
                        if (await InsertPunchAsync(cn, transaction, code, employeeId, punchTime, direction, SourceClock, deviceId) == 0) continue;
                        added++;
                        // Only linked punches touch a day, since an unmatched code has no employee
                        // whose day could change.
                        if (employeeId != null) touched.Add((employeeId.Value, punchTime.Date));
                    }

                    // LastPunchAt only moves forward: GREATEST keeps the stored value when the
                    // batch's latest punch, duplicates included, is older.
                    await cn.ExecuteAsync(@"
UPDATE `TblAttendanceDevice` SET `LastContactAt` = UTC_TIMESTAMP(), `LastPunchAt` = GREATEST(COALESCE(`LastPunchAt`, @Last), @Last)
WHERE `Id` = @Id;", new { Id = deviceId, Last = rows.Max(p => p.punchTime) }, transaction);
                    transaction.Commit();
                }
                catch
                {
                    transaction.Rollback();
                    throw;
                }
            }

            // Days are rebuilt only after the punches are committed, on the same connection but
            // outside the transaction.
            await RecalculateTouchedAsync(cn, touched);
            return added;
        }

        #endregion

        #region Sheet, punches and days

        public async Task<AttendanceSheet> GetSheetAsync(AttendanceSheetFilter filter, List<int> branchIds)
        {
            // Only the date parts count, and the range includes both ends, matching BETWEEN on
            // WorkDate below.
            var from = filter.From.Date;
            var to = filter.To.Date;
            if (to < from) throw new InvalidOperationException("The end date is before the start date.");

            // BranchFilter is always applied, so the optional BranchId filter can only narrow
            // within the caller's branches, never reach beyond them.
            var where = new List<string> { BranchFilter, "d.`WorkDate` BETWEEN @From AND @To" };
            if (filter.BranchId is > 0) where.Add("h.`BranchId` = @BranchId");
            if (filter.DepartmentId is > 0) where.Add("h.`DepartmentId` = @DepartmentId");
            if (filter.EmployeeId is > 0) where.Add("d.`EmployeeId` = @EmployeeId");

            var sheet = new AttendanceSheet { From = from, To = to };
            // PunchCount counts each employee's punches from that day's midnight up to, but not
            // including, the next midnight, for manual days as well.
            sheet.Days = (await GetDataListAsync<AttendanceDay>($@"
SELECT d.*, e.`Code` AS EmployeeCode, e.`Name` AS EmployeeName,
       (SELECT COUNT(*) FROM `TblAttendancePunch` p
        WHERE p.`EmployeeId` = d.`EmployeeId` AND p.`PunchTime` >= d.`WorkDate` AND p.`PunchTime` < d.`WorkDate` + INTERVAL 1 DAY) AS PunchCount
FROM `TblAttendanceDay` d
INNER JOIN `TblEmployee` e ON e.`Id` = d.`EmployeeId`
INNER JOIN `TblEmployeeHr` h ON h.`EmployeeId` = d.`EmployeeId`
WHERE {string.Join(" AND ", where)}
ORDER BY e.`Name`, d.`WorkDate`;",
                new { BranchIds = BranchIdsOrNone(branchIds), From = from, To = to, filter.BranchId, filter.DepartmentId, filter.EmployeeId })).ToList();

            // punches whose code no employee has yet
            sheet.UnmatchedPunches = await ExecuteScalarAsync<int>(@"
SELECT COUNT(*) FROM `TblAttendancePunch` WHERE `EmployeeId` IS NULL AND `PunchTime` >= @From AND `PunchTime` < @Next;",
                new { From = from, Next = to.AddDays(1) });
            return sheet;
        }

        public async Task<List<AttendancePunch>> GetPunchesAsync(int employeeId, DateTime date, List<int> branchIds)
        {
            using var cn = DapperConnection();
            // The branch check throws before any punch is read; the connection is left closed for
            // Dapper to open.
            await EmployeeForAsync(cn, employeeId, branchIds);
            return (await cn.QueryAsync<AttendancePunch>(@"
SELECT p.*, d.`Name` AS DeviceName FROM `TblAttendancePunch` p LEFT JOIN `TblAttendanceDevice` d ON d.`Id` = p.`DeviceId`
WHERE p.`EmployeeId` = @Id AND p.`PunchTime` >= @Day AND p.`PunchTime` < @Next
ORDER BY p.`PunchTime`;", new { Id = employeeId, Day = date.Date, Next = date.Date.AddDays(1) })).ToList();
        }

        public async Task AddManualPunchAsync(ManualPunchRequest request, List<int> branchIds)
        {
            using var cn = DapperConnection();
            if (cn.State != ConnectionState.Open) cn.Open();
            // Only the attendance code is needed; the manual punch is stored under the same code
            // as clock punches, so rematching treats them alike.
            var (code, _) = await EmployeeForAsync(cn, request.EmployeeId, branchIds);
            if (code == null) throw new InvalidOperationException("Give the employee an attendance code first.");
            // The check uses local DateTime.Now, so PunchTime is taken as local time.
            if (request.PunchTime > DateTime.Now) throw new InvalidOperationException("A punch can't be in the future.");
            // An undefined direction value is stored as Unknown rather than rejected.
            if (!Enum.IsDefined(request.Direction)) request.Direction = PunchDirection.Unknown;

            // When the insert is ignored, 0 rows are affected, and this is reported as a punch
            // already existing at that time.
            if (await InsertPunchAsync(cn, null, code, request.EmployeeId, request.PunchTime, request.Direction, SourceManual, null) == 0)
                throw new InvalidOperationException("The employee already has a punch at that time.");
            // Only that one day is rebuilt; if the day was set by hand it keeps its hand-set
            // values.
            await RecalculateTouchedAsync(cn, [(request.EmployeeId, request.PunchTime.Date)]);
        }

        /// <summary>Only a punch entered by hand can go: the clock's punches are kept as they arrived.</summary>
        public async Task DeletePunchAsync(long id, List<int> branchIds)
        {
            using var cn = DapperConnection();
            if (cn.State != ConnectionState.Open) cn.Open();
            var punch = await cn.QueryFirstOrDefaultAsync<AttendancePunch>("SELECT * FROM `TblAttendancePunch` WHERE `Id` = @Id;", new { Id = id })
                        ?? throw new InvalidOperationException("The punch was not found.");
            // The branch check needs an employee, so it runs only for a linked punch, and it comes
            // before the source test.
            if (punch.EmployeeId != null) await EmployeeForAsync(cn, punch.EmployeeId.Value, branchIds);
            if (punch.Source != SourceManual)
                throw new InvalidOperationException("Only punches entered by hand can be deleted. Set the day by hand instead.");

            await cn.ExecuteAsync("DELETE FROM `TblAttendancePunch` WHERE `Id` = @Id;", new { Id = id });
            // The day is rebuilt from the punches that remain, unless it was set by hand.
            if (punch.EmployeeId != null) await RecalculateTouchedAsync(cn, [(punch.EmployeeId.Value, punch.PunchTime.Date)]);
        }

        /// <summary>
        /// Sets a day by hand: the status, and for a day worked the time in and out, from which the worked, late and
        /// overtime minutes are worked out as for a day read from the punches.
        /// </summary>
        public async Task SaveDayAsync(AttendanceDay day, List<int> branchIds)
        {
            using var cn = DapperConnection();
            if (cn.State != ConnectionState.Open) cn.Open();
            await EmployeeForAsync(cn, day.EmployeeId, branchIds);
            // Status must be a defined enum value; unlike the direction in AddManualPunchAsync it
            // is not defaulted.
            if (!Enum.IsDefined(day.Status)) throw new InvalidOperationException("Choose the day's status.");
            if (day.WorkDate.Date > DateTime.Today) throw new InvalidOperationException("A day in the future can't be set yet.");
            // Absent and Excused days drop any times they were sent, so ApplyTimes leaves their
            // minutes at zero.
            if (day.Status is AttendanceDayStatus.Absent or AttendanceDayStatus.Excused)
            {
                day.FirstIn = null;
                day.LastOut = null;
            }
            // Times are compared only when both are given; a day with one time is allowed and gets
            // no worked minutes.
            if (day.FirstIn != null && day.LastOut != null && day.LastOut <= day.FirstIn)
                throw new InvalidOperationException("The time out must be after the time in.");

            var setting = await SettingAsync(cn);
            // EmployeeForAsync has already found the HR row; if either shift end is null,
            // ApplyTimes falls back to the settings' WorkStart or WorkEnd for that end.
            var shift = await cn.QueryFirstOrDefaultAsync<(TimeSpan? ShiftStart, TimeSpan? ShiftEnd)>(
                "SELECT `ShiftStart`, `ShiftEnd` FROM `TblEmployeeHr` WHERE `EmployeeId` = @Id;", new { Id = day.EmployeeId });
            day.WorkDate = day.WorkDate.Date;
            day.Note = Clean(day.Note);
            // IsManual makes RecalculateDaysAsync skip this day until ResetDayAsync deletes it.
            day.IsManual = true;
            // The day's own status is passed, so on a hand-set Weekend or Holiday all worked
            // minutes become overtime.
            ApplyTimes(day, setting, shift.ShiftStart, shift.ShiftEnd, day.Status);
            await SaveDaysAsync(cn, null, [day]);
        }

        /// <summary>Drops what was set by hand and reads the day from the punches again.</summary>
        public async Task ResetDayAsync(int employeeId, DateTime date, List<int> branchIds)
        {
            using var cn = DapperConnection();
            if (cn.State != ConnectionState.Open) cn.Open();
            await EmployeeForAsync(cn, employeeId, branchIds);
            // Deleting first removes the manual row, so the rebuild writes the day from punches; a
            // future date, a date outside employment or an employee without a code gets no row
            // back.
            await cn.ExecuteAsync("DELETE FROM `TblAttendanceDay` WHERE `EmployeeId` = @Id AND `WorkDate` = @Date;",
                new { Id = employeeId, Date = date.Date });
            await RecalculateTouchedAsync(cn, [(employeeId, date.Date)]);
        }

        /// <summary>Reads the days of every employee with an attendance code in these branches again. Returns the days written.</summary>
        public async Task<int> RecalculateAsync(RecalculateAttendanceRequest request, List<int> branchIds)
        {
            // From and To may be at most 366 days apart, and both ends are included.
            if (request.To.Date < request.From.Date) throw new InvalidOperationException("The end date is before the start date.");
            if ((request.To.Date - request.From.Date).TotalDays > 366) throw new InvalidOperationException("Recalculate at most a year at a time.");

            using var cn = DapperConnection();
            if (cn.State != ConnectionState.Open) cn.Open();
            // A null employee with the caller's branches rebuilds every coded employee in those
            // branches, company-wide ones included.
            return await RecalculateDaysAsync(cn, null, branchIds, request.From.Date, request.To.Date);
        }

        /// <summary>
        /// After the employee's attendance code changed: the punches of the old code are let go, those of the new code
        /// are theirs, and the days those punches fall on are read again.
        /// </summary>
        public async Task RematchEmployeeAsync(int employeeId)
        {
            using var cn = DapperConnection();
            if (cn.State != ConnectionState.Open) cn.Open();
            // A null code means the employee's code was removed; the queries below then treat
            // every punch linked to them as belonging to an old code.
            var code = await cn.ExecuteScalarAsync<string?>("SELECT `AttendanceCode` FROM `TblEmployeeHr` WHERE `EmployeeId` = @Id;", new { Id = employeeId });

            // The old dates are read before the punches are unlinked, since afterwards they can no
            // longer be found by EmployeeId.
            var oldDates = (await cn.QueryAsync<DateTime>("SELECT DISTINCT DATE(`PunchTime`) FROM `TblAttendancePunch` WHERE `EmployeeId` = @Id AND (@Code IS NULL OR `AttendanceCode` <> @Code);",
                new { Id = employeeId, Code = code })).ToList();
            await cn.ExecuteAsync("UPDATE `TblAttendancePunch` SET `EmployeeId` = NULL WHERE `EmployeeId` = @Id AND (@Code IS NULL OR `AttendanceCode` <> @Code);",
                new { Id = employeeId, Code = code });
            if (code == null)
            {
                // Without a code the employee is left out by RecalculateDaysAsync, so their
                // non-manual days on the old dates are deleted instead of rebuilt; manual days
                // stay.
                if (oldDates.Count > 0)
                    await cn.ExecuteAsync("DELETE FROM `TblAttendanceDay` WHERE `EmployeeId` = @Id AND `IsManual` = 0 AND `WorkDate` IN @Dates;",
                        new { Id = employeeId, Dates = oldDates });
                return;
            }

            // Every punch carrying the new code is linked to this employee, whatever EmployeeId it
            // had before, unmatched punches included.
            await cn.ExecuteAsync("UPDATE `TblAttendancePunch` SET `EmployeeId` = @Id WHERE `AttendanceCode` = @Code;", new { Id = employeeId, Code = code });
            // Old and new dates are passed together, and RecalculateTouchedAsync rebuilds from the
            // earliest to the latest of them, so days that lost their punches are rewritten too.
            var dates = (await cn.QueryAsync<DateTime>("SELECT DISTINCT DATE(`PunchTime`) FROM `TblAttendancePunch` WHERE `EmployeeId` = @Id;",
                new { Id = employeeId })).Concat(oldDates).Distinct().Select(d => (employeeId, d)).ToList();
            await RecalculateTouchedAsync(cn, dates);
        }

        #endregion

        #region Excel import

        /// <summary>
        /// Reads the first sheet of an attendance file: one line per employee and day, with the attendance code in
        /// column A, the date in B, the time in in C and the time out in D (a header line is skipped).
        /// </summary>
        public async Task<AttendanceImportPreview> PreviewImportAsync(Stream file)
        {
            var rows = new List<AttendanceImportRow>();
            using (var wb = new XLWorkbook(file))
            {
                var ws = wb.Worksheets.First();
                // RowsUsed skips blank rows, and RowNo keeps the sheet's own row number, so each
                // message points at the line the user sees.
                foreach (var row in ws.RowsUsed())
                {
                    var line = new AttendanceImportRow { RowNo = row.RowNumber(), AttendanceCode = Clean(row.Cell(1).GetString()) };
                    var date = ReadDate(row.Cell(2));
                    // Only the first used row can be skipped as a header, and only when its B cell
                    // isn't a date; any later row without a date is kept with an error.
                    if (date == null && rows.Count == 0 && line.RowNo == ws.FirstRowUsed()!.RowNumber()) continue;   // the header

                    // ReadTime returns Ok false for a cell that holds something other than a time,
                    // which is told apart from a blank cell.
                    var (inOk, timeIn) = ReadTime(row.Cell(3));
                    var (outOk, timeOut) = ReadTime(row.Cell(4));
                    line.TimeIn = timeIn;
                    line.TimeOut = timeOut;
                    // Only the first failing check sets Error, so each row carries one message,
                    // checked in this order.
                    if (line.AttendanceCode == null) line.Error = "No attendance code.";
                    else if (date == null) line.Error = "The date is not a date.";
                    else if (!inOk || !outOk) line.Error = "The time in or out is not a time.";
                    else if (timeIn == null && timeOut == null) line.Error = "No time in or out.";
                    else if (timeIn != null && timeOut != null && timeOut <= timeIn) line.Error = "The time out is not after the time in.";
                    // A row with no readable date keeps default(DateTime) beside its error.
                    line.WorkDate = date ?? default;
                    rows.Add(line);
                }
            }

            using var cn = DapperConnection();
            // The codes are read after the workbook is closed, from the current HR codes, and are
            // matched without regard to case.
            var codes = await CodesAsync(cn);
            foreach (var line in rows.Where(r => r.AttendanceCode != null))
            {
                // ??= keeps an earlier error, so the unknown-code message is set only on rows that
                // had none.
                if (codes.TryGetValue(line.AttendanceCode!, out var e))
                {
                    line.EmployeeId = e.EmployeeId;
                    line.EmployeeName = e.Name;
                }
                else line.Error ??= $"No employee has the attendance code {line.AttendanceCode}.";
            }

            // ValidCount and ErrorCount together cover every row kept; a skipped header is in
            // neither.
            return new AttendanceImportPreview
            {
                Rows = rows,
                ValidCount = rows.Count(r => r.Error == null),
                ErrorCount = rows.Count(r => r.Error != null)
            };
        }

        /// <summary>
        /// Stores the lines of a previewed file as punches (a time in and a time out) and reads those days again. A line
        /// whose code is unknown, or whose employee is in a branch the caller can't see, is left out and reported.
        /// </summary>
        public async Task<AttendanceImportResult> ImportAsync(AttendanceImportRequest request, List<int> branchIds)
        {
            var result = new AttendanceImportResult();
            using var cn = DapperConnection();
            if (cn.State != ConnectionState.Open) cn.Open();
            // Codes are looked up again rather than taken from the preview's EmployeeId, since the
            // request carries only what the caller sends back.
            var codes = await CodesAsync(cn);

            var touched = new List<(int EmployeeId, DateTime Date)>();
            using (var transaction = cn.BeginTransaction())
            {
                try
                {
                    foreach (var line in request.Rows)
                    {
                        var code = Clean(line.AttendanceCode);
                        if (code == null || !codes.TryGetValue(code, out var e))
                        {
                            result.Errors.Add($"Row {line.RowNo}: no employee has the attendance code {code}.");
                            continue;
                        }
                        // Employees with no branch, or a branch id of zero or less, pass for every
                        // caller, as in BranchFilter.
                        if (e.BranchId is > 0 && !branchIds.Contains(e.BranchId.Value))
                        {
                            result.Errors.Add($"Row {line.RowNo}: you don't have access to {e.Name}'s branch.");
                            continue;
                        }
                        // The preview's time rules are checked again; a row failing them adds no
                        // punches and touches no day.
                        if (line.TimeIn == null && line.TimeOut == null || line.TimeIn != null && line.TimeOut != null && line.TimeOut <= line.TimeIn)
                        {
                            result.Errors.Add($"Row {line.RowNo}: the time in and out don't make a day.");
                            continue;
                        }

                        var day = line.WorkDate.Date;
                        // Each row gives at most two punches, the time in marked In and the time
                        // out marked Out, at the row's date plus that time of day.
                        foreach (var (time, direction) in new[] { (line.TimeIn, PunchDirection.In), (line.TimeOut, PunchDirection.Out) })
                        {
                            if (time == null) continue;
                            // A punch already stored, for example from importing the same file
                            // twice, counts as skipped, not as an error.
                            if (await InsertPunchAsync(cn, transaction, code, e.EmployeeId, day + time.Value, direction, SourceExcel, null) > 0)
                                result.PunchesAdded++;
                            else
                                result.PunchesSkipped++;
                        }
                        // The day is rebuilt even when both of its punches were skipped, so
                        // re-importing a file still refreshes those days.
                        touched.Add((e.EmployeeId, day));
                    }
                    // All punches of the file are committed together; any exception rolls back
                    // every one of them.
                    transaction.Commit();
                }
                catch
                {
                    transaction.Rollback();
                    throw;
                }
            }

            // DaysRecalculated counts every day written over each employee's range from earliest
            // to latest date, not only the dates in the file.
            result.DaysRecalculated = await RecalculateTouchedAsync(cn, touched);
            return result;
        }

        private static DateTime? ReadDate(IXLCell cell)
        {
            var v = cell.Value;
            // A date cell keeps only its date; any time of day in column B is dropped.
            if (v.IsDateTime) return v.GetDateTime().Date;
            // A plain number is read as an OLE Automation day serial, the form in which Excel
            // stores dates.
            if (v.IsNumber) return DateTime.FromOADate(v.GetNumber()).Date;
            if (!v.IsText) return null;
            var text = v.GetText().Trim();
            // Day-first formats are tried before the general parse, so text such as 03/04 with a
            // year reads as the 3rd of April.
            if (DateTime.TryParseExact(text, new[] { "yyyy-MM-dd", "dd/MM/yyyy", "d/M/yyyy", "dd-MM-yyyy", "dd.MM.yyyy" },
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                return d.Date;
            // Any other text falls back to invariant-culture parsing, keeping only the date.
            return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? d.Date : null;
        }

        /// <summary>A blank cell is no time (true, null); a cell that is not a time is (false, null).</summary>
        private static (bool Ok, TimeSpan? Time) ReadTime(IXLCell cell)
        {
            var v = cell.Value;
            // A blank cell is accepted, so a row may have only a time in or only a time out.
            if (v.IsBlank) return (true, null);
            if (v.IsTimeSpan) return (true, v.GetTimeSpan());
            // A date-time cell keeps only its time of day.
            if (v.IsDateTime) return (true, v.GetDateTime().TimeOfDay);
            if (v.IsNumber)
            {
                var n = v.GetNumber();
                // Only the fraction of the day is used, rounded to whole seconds: 0.5 gives 12:00,
                // and 45000.75 gives 18:00 with the whole-day part dropped.
                return (true, TimeSpan.FromSeconds(Math.Round((n - Math.Floor(n)) * 86400)));
            }
            if (!v.IsText) return (false, null);
            var text = v.GetText().Trim();
            if (text.Length == 0) return (true, null);
            // Text such as 8:30 parses as a TimeSpan; a negative value or one of a day or more is
            // not a time of day and falls through.
            if (TimeSpan.TryParse(text, CultureInfo.InvariantCulture, out var t) && t >= TimeSpan.Zero && t < TimeSpan.FromDays(1)) return (true, t);
            // Text that parses as a date-time, for instance with AM or PM, gives its time of day;
            // anything else is not a time.
            return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? (true, d.TimeOfDay) : (false, null);
        }

        #endregion

        #region Reading a day

        /// <summary>
        /// CodesAsync fills only the id, name and branch of each instance, while
        /// RecalculateDaysAsync fills every property.
        /// </summary>
        private sealed class TrackedEmployee
        {
            public int EmployeeId { get; set; }
            public string Name { get; set; } = "";
            public int? BranchId { get; set; }
            public DateTime? JoinDate { get; set; }
            public DateTime? LeftDate { get; set; }
            public TimeSpan? ShiftStart { get; set; }
            public TimeSpan? ShiftEnd { get; set; }
        }

        /// <summary>Attendance code → the employee with it.</summary>
        private static async Task<Dictionary<string, TrackedEmployee>> CodesAsync(IDbConnection cn)
        {
            // Codes are matched ignoring case, so a code sent in other letter case still finds its
            // holder; HR rows without a code are left out.
            return (await cn.QueryAsync<(string Code, int EmployeeId, string Name, int? BranchId)>(@"
SELECT h.`AttendanceCode`, h.`EmployeeId`, e.`Name`, h.`BranchId` FROM `TblEmployeeHr` h INNER JOIN `TblEmployee` e ON e.`Id` = h.`EmployeeId`
WHERE h.`AttendanceCode` IS NOT NULL;"))
                .ToDictionary(x => x.Code, x => new TrackedEmployee { EmployeeId = x.EmployeeId, Name = x.Name, BranchId = x.BranchId },
                    StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>The employee's attendance code and branch, once the caller is known to see that branch.</summary>
        private static async Task<(string? Code, int? BranchId)> EmployeeForAsync(IDbConnection cn, int employeeId, List<int> branchIds)
        {
            // A missing HR row yields the default tuple, and its EmployeeId of 0 is how the
            // absence is detected.
            var hr = await cn.QueryFirstOrDefaultAsync<(int EmployeeId, string? Code, int? BranchId)>(
                "SELECT `EmployeeId`, `AttendanceCode`, `BranchId` FROM `TblEmployeeHr` WHERE `EmployeeId` = @Id;", new { Id = employeeId });
            if (hr.EmployeeId == 0) throw new InvalidOperationException("The employee has no HR file.");
            // No branch, or a branch id of zero or less, passes for every caller; a positive
            // branch must be in the caller's list.
            if (hr.BranchId is > 0 && !branchIds.Contains(hr.BranchId.Value))
                throw new UnauthorizedAccessException("You don't have access to this employee's branch.");
            return (hr.Code, hr.BranchId);
        }

        /// <summary>
        /// PunchTime loses its fraction of a second, so 08:15:42.7 is stored as 08:15:42, and a
        /// resend with another fraction meets the same row.
        /// </summary>
        private static Task<int> InsertPunchAsync(IDbConnection cn, IDbTransaction? transaction, string code, int? employeeId, DateTime punchTime,
            PunchDirection direction, int source, int? deviceId)
        {
            // INSERT IGNORE makes the result 1 for a new punch and 0 when the table's keys reject
            // the row, which callers use to count or report duplicates.
            return cn.ExecuteAsync(@"
INSERT IGNORE INTO `TblAttendancePunch` (`AttendanceCode`, `EmployeeId`, `PunchTime`, `Direction`, `Source`, `DeviceId`)
VALUES (@Code, @EmployeeId, @PunchTime, @Direction, @Source, @DeviceId);",
                new
                {
                    Code = code, EmployeeId = employeeId, PunchTime = new DateTime(punchTime.Ticks - punchTime.Ticks % TimeSpan.TicksPerSecond),
                    Direction = (int)direction, Source = source, DeviceId = deviceId
                }, transaction);
        }

        private static async Task<PayrollSetting> SettingAsync(IDbConnection cn)
        {
            // Make sure the single settings row exists: its defaults are the company's working hours.
            await cn.ExecuteAsync("INSERT IGNORE INTO `TblPayrollSetting` (`Id`) VALUES (1);");
            return await cn.QueryFirstAsync<PayrollSetting>("SELECT * FROM `TblPayrollSetting` WHERE `Id` = 1;");
        }

        /// <summary>Reads again the days these punches fell on, a range per employee.</summary>
        private async Task<int> RecalculateTouchedAsync(IDbConnection cn, List<(int EmployeeId, DateTime Date)> touched)
        {
            // Each employee is rebuilt over one continuous range: punches on the 3rd and the 10th
            // rebuild the 3rd to the 10th, all days between included.
            int written = 0;
            foreach (var g in touched.GroupBy(t => t.EmployeeId))
                written += await RecalculateDaysAsync(cn, g.Key, null, g.Min(t => t.Date), g.Max(t => t.Date));
            return written;
        }

        /// <summary>
        /// Writes the day of every employee with an attendance code (one employee, or all in the branches) for each date
        /// from <paramref name="from"/> to <paramref name="to"/> up to today, inside their employment, from their punches.
        /// Days set by hand are kept.
        /// </summary>
        private async Task<int> RecalculateDaysAsync(IDbConnection cn, int? employeeId, List<int>? branchIds, DateTime from, DateTime to)
        {
            // Dates after today are never written, so a range wholly in the future writes nothing
            // and returns 0.
            if (to > DateTime.Today) to = DateTime.Today;
            if (to < from) return 0;

            // Employees need a code and must be active or have a leaving date; an inactive
            // employee without one is not rebuilt.
            var where = new List<string> { "h.`AttendanceCode` IS NOT NULL", "(e.`IsActive` = 1 OR h.`LeftDate` IS NOT NULL)" };
            if (employeeId != null) where.Add("h.`EmployeeId` = @EmployeeId");
            // BranchIdsOrNone is always passed, but @BranchIds is used only when BranchFilter was
            // added.
            if (branchIds != null) where.Add(BranchFilter);
            var people = (await cn.QueryAsync<TrackedEmployee>($@"
SELECT h.`EmployeeId`, e.`Name`, h.`BranchId`, h.`JoinDate`, h.`LeftDate`, h.`ShiftStart`, h.`ShiftEnd`
FROM `TblEmployeeHr` h INNER JOIN `TblEmployee` e ON e.`Id` = h.`EmployeeId`
WHERE {string.Join(" AND ", where)};", new { EmployeeId = employeeId, BranchIds = BranchIdsOrNone(branchIds ?? []) })).ToList();
            if (people.Count == 0) return 0;

            var ids = people.Select(p => p.EmployeeId).ToList();
            var setting = await SettingAsync(cn);
            // Weekend days come from the settings as days of the week and apply to every employee.
            var weekend = setting.Weekend.ToHashSet();
            var holidays = (await cn.QueryAsync<DateTime>("SELECT `HolidayDate` FROM `TblPublicHoliday` WHERE `HolidayDate` BETWEEN @From AND @To;",
                new { From = from, To = to })).Select(d => d.Date).ToHashSet();
            // Punches are grouped by employee and calendar day, so punches either side of midnight
            // fall on two different days.
            var punches = (await cn.QueryAsync<(int EmployeeId, DateTime PunchTime, int Direction)>(@"
SELECT `EmployeeId`, `PunchTime`, `Direction` FROM `TblAttendancePunch`
WHERE `EmployeeId` IN @Ids AND `PunchTime` >= @From AND `PunchTime` < @Next;", new { Ids = ids, From = from, Next = to.AddDays(1) }))
                .ToLookup(p => (p.EmployeeId, p.PunchTime.Date));
            // Manual days are gathered once, so the loop can skip them and leave their stored
            // values untouched.
            var manual = (await cn.QueryAsync<(int EmployeeId, DateTime WorkDate)>(@"
SELECT `EmployeeId`, `WorkDate` FROM `TblAttendanceDay` WHERE `IsManual` = 1 AND `EmployeeId` IN @Ids AND `WorkDate` BETWEEN @From AND @To;",
                new { Ids = ids, From = from, To = to })).Select(m => (m.EmployeeId, m.WorkDate.Date)).ToHashSet();

            var days = new List<AttendanceDay>();
            foreach (var p in people)
            {
                // The range is clamped to employment: joining on the 5th with a range from the 1st
                // starts at the 5th, and leaving before the end stops at the leaving day.
                var first = p.JoinDate is DateTime j && j.Date > from ? j.Date : from;
                var last = p.LeftDate is DateTime l && l.Date < to ? l.Date : to;
                for (var date = first; date <= last; date = date.AddDays(1))
                {
                    if (manual.Contains((p.EmployeeId, date))) continue;
                    // A public holiday takes precedence over the weekend, and either over a
                    // working day.
                    var status = holidays.Contains(date) ? AttendanceDayStatus.Holiday
                        : weekend.Contains(date.DayOfWeek) ? AttendanceDayStatus.Weekend
                        : AttendanceDayStatus.Present;
                    var day = new AttendanceDay { EmployeeId = p.EmployeeId, WorkDate = date };
                    var ordered = punches[(p.EmployeeId, date)].OrderBy(x => x.PunchTime).ToList();
                    // With no punches, a working day is Absent while a weekend or holiday keeps
                    // its status, and ApplyTimes is not called.
                    if (ordered.Count == 0)
                    {
                        // no punch on a working day is an absence
                        day.Status = status == AttendanceDayStatus.Present ? AttendanceDayStatus.Absent : status;
                    }
                    else
                    {
                        // the first punch is the time in and the last the time out; a single punch the clock marked
                        // as going out is only the time out
                        if (ordered.Count == 1 && ordered[0].Direction == (int)PunchDirection.Out)
                            day.LastOut = ordered[0].PunchTime.TimeOfDay;
                        else
                        {
                            // Otherwise the first punch is the time in; a single In or Unknown
                            // punch leaves LastOut null, so the day gets no worked minutes, and
                            // directions are not used when there are more punches.
                            day.FirstIn = ordered[0].PunchTime.TimeOfDay;
                            if (ordered.Count > 1) day.LastOut = ordered[^1].PunchTime.TimeOfDay;
                        }
                        // The day keeps its calendar status, so a working day with punches stays
                        // Present even with no time out.
                        ApplyTimes(day, setting, p.ShiftStart, p.ShiftEnd, status);
                    }
                    days.Add(day);
                }
            }

            // All rebuilt days go in one batched upsert; manual days were never added to the list,
            // so they are not overwritten.
            await SaveDaysAsync(cn, null, days);
            // The count covers every day written, absences, weekends and holidays included.
            return days.Count;
        }

        /// <summary>
        /// The minutes of a day from its time in and out: worked is the time between them less the break; on a working day
        /// coming in later than the grace period is late, and work beyond the shift is overtime; on a rest day or a holiday
        /// all the work is overtime.
        /// </summary>
        private static void ApplyTimes(AttendanceDay day, PayrollSetting s, TimeSpan? shiftStart, TimeSpan? shiftEnd, AttendanceDayStatus status)
        {
            // The employee's shift overrides each end separately, so a shift with only a start
            // still uses the settings' end.
            var start = shiftStart ?? s.WorkStart;
            var end = shiftEnd ?? s.WorkEnd;
            // Example: 08:00 to 17:00 with a 60-minute break gives 540 - 60 = 480 scheduled
            // minutes.
            var scheduled = (int)(end - start).TotalMinutes - s.BreakMinutes;

            day.Status = status;
            // All minutes are reset first, so a day computed again carries no earlier values.
            day.WorkedMinutes = 0;
            day.LateMinutes = 0;
            day.OvertimeMinutes = 0;
            // Worked minutes need both times with out after in: in at 08:20, out at 18:00 and a
            // 60-minute break give 580 - 60 = 520.
            if (day.FirstIn is TimeSpan timeIn && day.LastOut is TimeSpan timeOut && timeOut > timeIn)
                day.WorkedMinutes = Math.Max(0, (int)(timeOut - timeIn).TotalMinutes - s.BreakMinutes);

            if (status is AttendanceDayStatus.Weekend or AttendanceDayStatus.Holiday)
            {
                day.OvertimeMinutes = day.WorkedMinutes;
                return;
            }
            // Any status other than Present ends here, keeping only its worked minutes.
            if (status != AttendanceDayStatus.Present) return;

            if (day.FirstIn is TimeSpan cameIn)
            {
                // Lateness counts from the shift start, not from the end of the grace: with a
                // 15-minute grace, 08:20 gives 20 late minutes and 08:10 gives none.
                var late = (int)(cameIn - start).TotalMinutes;
                if (late > s.LateGraceMinutes) day.LateMinutes = late;
            }
            // Overtime is worked time beyond the schedule: 520 worked against 480 scheduled gives
            // 40, and a shorter day gives 0, never a negative.
            day.OvertimeMinutes = Math.Max(0, day.WorkedMinutes - scheduled);
        }

        private static Task SaveDaysAsync(IDbConnection cn, IDbTransaction? transaction, List<AttendanceDay> days)
        {
            // An empty list makes no database call.
            if (days.Count == 0) return Task.CompletedTask;
            // When an insert meets an existing key, the listed columns are replaced, IsManual and
            // Note included.
            return cn.ExecuteAsync(@"
INSERT INTO `TblAttendanceDay` (`EmployeeId`, `WorkDate`, `FirstIn`, `LastOut`, `WorkedMinutes`, `LateMinutes`, `OvertimeMinutes`, `Status`, `IsManual`, `Note`)
VALUES (@EmployeeId, @WorkDate, @FirstIn, @LastOut, @WorkedMinutes, @LateMinutes, @OvertimeMinutes, @Status, @IsManual, @Note)
ON DUPLICATE KEY UPDATE `FirstIn` = VALUES(`FirstIn`), `LastOut` = VALUES(`LastOut`), `WorkedMinutes` = VALUES(`WorkedMinutes`),
    `LateMinutes` = VALUES(`LateMinutes`), `OvertimeMinutes` = VALUES(`OvertimeMinutes`), `Status` = VALUES(`Status`),
    `IsManual` = VALUES(`IsManual`), `Note` = VALUES(`Note`);",
                days.Select(d => new
                {
                    d.EmployeeId, WorkDate = d.WorkDate.Date, d.FirstIn, d.LastOut, d.WorkedMinutes, d.LateMinutes, d.OvertimeMinutes,
                    Status = (int)d.Status, d.IsManual, d.Note
                }), transaction);
        }

        #endregion
    }
}
