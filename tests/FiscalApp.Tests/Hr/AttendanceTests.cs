/*
 * Drives attendance end to end against the shared tenant. An employee gets an attendance code, and
 * punches then arrive from a routed clock device, by hand, from an Excel sheet, or under a code
 * given to an employee later. The daily sheet is read back to check status and worked, late and
 * overtime minutes. The helpers pick a past weekday so the day counts as a working day, make a
 * random code that other runs' punches are unlikely to share, and read one employee's single day
 * off the sheet. The fixture's company is shared across the collection, so each test creates its
 * own employees and devices.
 */
using ClosedXML.Excel;
using FiscalApp.Lib.Repositories.HrRepo;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models.HrModels;
using Xunit;

namespace FiscalApp.Tests.Hr
{
    [Collection("tenant")]
    public class AttendanceTests
    {
        private readonly TenantFixture _t;
        public AttendanceTests(TenantFixture t) => _t = t;

        /// <summary>
        /// Branch scope passed to every repository call. It is the same one-branch list the
        /// employee helpers save files under, so the new employees stay visible.
        /// </summary>
        private static List<int> Branches => EmployeeHrTests.Branches;

        // a weekday (Monday to Friday: the UAE weekend is Saturday and Sunday) at least this many days back
        internal static DateTime WorkingDay(int daysBack)
        {
            // If today is a Monday and daysBack is 2, the start is Saturday, which steps back to
            // Friday. The result can therefore lie more than daysBack days ago, but never fewer.
            var day = DateTime.Today.AddDays(-daysBack);
            while (day.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday) day = day.AddDays(-1);
            return day;
        }

        /// <summary>
        /// Gives "ATT" followed by six upper-case hex digits from a new GUID, so each test's code
        /// differs from the codes left by earlier runs in the same tenant.
        /// </summary>
        private static string Code() => "ATT" + Guid.NewGuid().ToString("N")[..6].ToUpperInvariant();

        /// <summary>
        /// Filtering the sheet to one employee and one day must give exactly one row; Single throws
        /// if the day is missing or repeated.
        /// </summary>
        private static async Task<AttendanceDay> DayAsync(AttendanceRepository attendance, int employeeId, DateTime day) =>
            (await attendance.GetSheetAsync(new AttendanceSheetFilter { From = day, To = day, EmployeeId = employeeId }, Branches)).Days.Single();

        [Fact]
        public async Task A_clock_routed_to_the_company_sends_punches_that_make_the_employees_day_on_the_sheet()
        {
            var ctx = _t.SignIn();
            var code = Code();
            var employeeId = await EmployeeHrTests.NewEmployeeAsync(ctx, _t.Login.TenantAppUserId, "Omar Clocked", new DateTime(2026, 1, 1), inPayroll: false, attendanceCode: code);
            var serial = "zk-" + Guid.NewGuid().ToString("N")[..10];
            // The device is saved in the tenant first. The master then maps its serial to this
            // company, and that mapping is what the serial lookup below reads.
            var deviceId = await new AttendanceRepository(ctx).SaveDeviceAsync(new AttendanceDevice { Name = "Main gate", SerialNo = serial, BranchId = 1 });
            Assert.True(await _t.Master.SetAttendanceDeviceRouteAsync(_t.CompanyId, serial));

            // the clock's push: the host finds the company by the serial and opens its tenant
            var route = (await _t.Master.GetAttendanceDeviceTenantAsync(serial))!.Value;
            // The inbox context carries only the route's connection string and company id, with no
            // signed-in user, as for a clock push.
            var inbox = new AttendanceRepository(new TenantContext { ConnectionString = route.TenantAccess.ConnectionString, CompanyId = route.CompanyId });
            // The serial must resolve to the device id saved above; a null result would make
            // .Value throw.
            var device = (await inbox.FindActiveDeviceAsync(serial))!.Value;
            Assert.Equal(deviceId, device);
            await inbox.TouchDeviceAsync(device);
            var day = WorkingDay(2);
            // Four punches are sent: the in, the out, the same out again, and one under a code no
            // employee has.
            var added = await inbox.AddDevicePunchesAsync(device, new()
            {
                (code, day.AddHours(8).AddMinutes(5), PunchDirection.In),
                (code, day.AddHours(18).AddMinutes(30), PunchDirection.Out),
                (code, day.AddHours(18).AddMinutes(30), PunchDirection.Out),          // sent again
                ("UNKNOWN-" + code, day.AddHours(9), PunchDirection.In)
            });
            // Three are counted: the repeated out is not added a second time, while the unknown
            // code's punch is still kept.
            Assert.Equal(3, added);

            // 08:05 to 18:30 less the hour's break: 565 minutes, 85 over the 8-hour day, 5 minutes late is within the grace
            var attendance = new AttendanceRepository(ctx);
            var sheet = await attendance.GetSheetAsync(new AttendanceSheetFilter { From = day, To = day, EmployeeId = employeeId }, Branches);
            var d = sheet.Days.Single();
            // PunchCount is 2 because the repeated out was dropped. FirstIn holds the 08:05 time
            // of day, not a full date.
            Assert.Equal((AttendanceDayStatus.Present, new TimeSpan(8, 5, 0), 565, 0, 85, 2), (d.Status, d.FirstIn!.Value, d.WorkedMinutes, d.LateMinutes, d.OvertimeMinutes, d.PunchCount));
            // The unknown code's punch shows among the unmatched ones rather than on any
            // employee's day.
            Assert.True(sheet.UnmatchedPunches >= 1);
            Assert.Equal(2, (await attendance.GetPunchesAsync(employeeId, day, Branches)).Count);
            // The device's last punch time follows the latest punch it sent, 18:30 on that past
            // day, not the moment of the push.
            Assert.Equal(day.AddHours(18).AddMinutes(30), (await attendance.GetDeviceAsync(deviceId))!.LastPunchAt);
        }

        [Fact]
        public async Task A_day_set_by_hand_outlives_recalculation_until_reset_and_punches_come_by_hand_by_excel_or_by_a_new_code()
        {
            var ctx = _t.SignIn();
            var user = _t.Login.TenantAppUserId;
            var attendance = new AttendanceRepository(ctx);
            var code = Code();
            var employeeId = await EmployeeHrTests.NewEmployeeAsync(ctx, user, "Layla Manual", new DateTime(2026, 1, 1), inPayroll: false, attendanceCode: code);
            var day = WorkingDay(3);

            // no punch on a working day is an absence; a sick day set by hand stays through a recalculation; a reset reads the punches again
            await attendance.RecalculateAsync(new RecalculateAttendanceRequest { From = day, To = day }, Branches);
            // Recalculating a working day that has no punches gives Absent.
            Assert.Equal(AttendanceDayStatus.Absent, (await DayAsync(attendance, employeeId, day)).Status);
            await attendance.SaveDayAsync(new AttendanceDay { EmployeeId = employeeId, WorkDate = day, Status = AttendanceDayStatus.Excused, Note = "Sick leave" }, Branches);
            await attendance.RecalculateAsync(new RecalculateAttendanceRequest { From = day, To = day }, Branches);
            // IsManual marks the day set by hand, which is why the second recalculation leaves it
            // Excused.
            Assert.Equal((AttendanceDayStatus.Excused, true), ((await DayAsync(attendance, employeeId, day)).Status, (await DayAsync(attendance, employeeId, day)).IsManual));
            await attendance.AddManualPunchAsync(new ManualPunchRequest { EmployeeId = employeeId, PunchTime = day.AddHours(9), Direction = PunchDirection.In }, Branches);
            await attendance.AddManualPunchAsync(new ManualPunchRequest { EmployeeId = employeeId, PunchTime = day.AddHours(17), Direction = PunchDirection.Out }, Branches);
            // The manual punches alone leave the hand-set day as it is. The reset clears the
            // manual flag and rebuilds the day from the two punches: 09:00 to 17:00 is 480
            // minutes, less the hour's break gives 420, and the test expects 60 late minutes for
            // the 09:00 start.
            await attendance.ResetDayAsync(employeeId, day, Branches);
            var reread = await DayAsync(attendance, employeeId, day);
            Assert.Equal((AttendanceDayStatus.Present, 420, 60, false), (reread.Status, reread.WorkedMinutes, reread.LateMinutes, reread.IsManual));
            var punch = (await attendance.GetPunchesAsync(employeeId, day, Branches)).First();
            // After one of the two punches is deleted, the day is expected to show no first in.
            await attendance.DeletePunchAsync(punch.Id, Branches);
            Assert.Null((await DayAsync(attendance, employeeId, day)).FirstIn);

            // an Excel file of code, date, time in and time out
            var excelDay = WorkingDay((DateTime.Today - day).Days + 1);
            using var wb = new XLWorkbook();
            var ws = wb.AddWorksheet("Attendance");
            ws.Cell(1, 1).Value = "Code"; ws.Cell(1, 2).Value = "Date"; ws.Cell(1, 3).Value = "In"; ws.Cell(1, 4).Value = "Out";
            // The date goes in as a DateTime cell and the times as text.
            ws.Cell(2, 1).Value = code; ws.Cell(2, 2).Value = excelDay; ws.Cell(2, 3).Value = "07:55"; ws.Cell(2, 4).Value = "16:00";
            // This row names an unknown code and has no out time, so the preview counts it as the
            // one error.
            ws.Cell(3, 1).Value = "NOBODY"; ws.Cell(3, 2).Value = excelDay; ws.Cell(3, 3).Value = "08:00";
            using var file = new MemoryStream();
            wb.SaveAs(file);
            // Rewinds the stream after SaveAs so the preview reads the workbook from its start.
            file.Position = 0;
            var preview = await attendance.PreviewImportAsync(file);
            Assert.Equal((1, 1, employeeId), (preview.ValidCount, preview.ErrorCount, preview.Rows[0].EmployeeId));
            // Only rows without an error are sent on. The one valid row gives two punches, in and
            // out, and one day to recalculate.
            var imported = await attendance.ImportAsync(new AttendanceImportRequest { Rows = preview.Rows.Where(r => r.Error == null).ToList() }, Branches);
            Assert.Equal((2, 1), (imported.PunchesAdded, imported.DaysRecalculated));
            // 07:55 to 16:00 is 485 minutes; less the hour's break, that gives 425.
            Assert.Equal(425, (await DayAsync(attendance, employeeId, excelDay)).WorkedMinutes);

            // punches of a code nobody had yet become the employee's when the code is theirs
            var laterCode = Code();
            // The punch under laterCode is saved while no employee has that code. This device is
            // saved without a BranchId.
            await new AttendanceRepository(ctx).AddDevicePunchesAsync(
                await attendance.SaveDeviceAsync(new AttendanceDevice { Name = "Side door", SerialNo = "zk-" + Guid.NewGuid().ToString("N")[..10] }),
                new() { (laterCode, excelDay.AddHours(8), PunchDirection.In) });
            var files = new EmployeeHrRepository(ctx);
            var other = await EmployeeHrTests.NewEmployeeAsync(ctx, user, "Sami Recoded", new DateTime(2026, 1, 1), inPayroll: false);
            var otherFile = await files.GetFileAsync(other, Branches);
            otherFile.Hr.AttendanceCode = laterCode;
            await files.SaveFileAsync(otherFile, user, Branches);
            // After the code is saved on the file, RematchEmployeeAsync attaches the earlier punch
            // to this employee, so the day shows an 08:00 in.
            await attendance.RematchEmployeeAsync(other);
            Assert.Equal(new TimeSpan(8, 0, 0), (await DayAsync(attendance, other, excelDay)).FirstIn);
        }
    }
}
