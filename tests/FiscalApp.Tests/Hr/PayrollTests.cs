/*
 * Runs the monthly payroll end to end on a shared tenant. The first test creates employees, lets
 * attendance punches feed overtime, and creates a run for one month; it then adjusts the run line
 * by line, approves it and posts it to the ledger. The second test pays a posted run from a bank
 * account and builds the payslips, the WPS salary file, a bank sheet and the register from it,
 * then cancels the payment. Each test uses its own month, because a second run for a month already
 * run is refused.
 */
using ClosedXML.Excel;
using FiscalApp.Lib.Repositories.HrRepo;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models.HrModels;
using FiscalApp.Tests.Assets;
using Xunit;

namespace FiscalApp.Tests.Hr
{
    [Collection("tenant")]
    public class PayrollTests
    {
        private readonly TenantFixture _t;
        public PayrollTests(TenantFixture t) => _t = t;

        private static List<int> Branches => EmployeeHrTests.Branches;
        /// <summary>
        /// First day of the month monthsBack months before the current one; AddMonths crosses the
        /// year, so in January MonthStart(1) is the first of December of the previous year.
        /// </summary>
        private static DateTime MonthStart(int monthsBack) => new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-monthsBack);

        // the payroll repository as a host builds it, on the attendance register
        private static PayrollRepository Payroll(TenantContext ctx) => new(ctx, new AttendanceRepository(ctx));

        /// <summary>
        /// Every run here is for branch 1 and is keyed by the year and month of the given date;
        /// asking again for a month already run throws, as the end of the first test checks.
        /// </summary>
        private static Task<int> NewRunAsync(PayrollRepository payroll, DateTime month, int user) =>
            payroll.CreateRunAsync(new NewPayrollRunRequest { BranchId = 1, PeriodYear = month.Year, PeriodMonth = month.Month }, user, Branches);

        [Fact]
        public async Task A_payroll_run_works_out_pay_from_the_components_attendance_overtime_and_entered_lines_and_posts_the_salaries()
        {
            var ctx = _t.SignIn();
            var user = _t.Login.TenantAppUserId;
            var setup = new HrSetupRepository(ctx);
            var setting = await setup.GetSettingAsync();
            // With this on, overtime hours come from the attendance punches; it is saved before
            // the run is created, which is when the pay is worked out.
            setting.OvertimeFromAttendance = true;
            await setup.SaveSettingAsync(setting);

            var month = MonthStart(1);
            // Six hex digits of a new GUID give each run of the test its own attendance code in
            // the shared tenant.
            var code = "PAYROLL" + Guid.NewGuid().ToString("N")[..6];
            var employeeId = await EmployeeHrTests.NewEmployeeAsync(ctx, user, "Karim Payroll", month, attendanceCode: code);
            var removed = await EmployeeHrTests.NewEmployeeAsync(ctx, user, "Omar Removed", month);
            // one long day on the clock: 08:00 to 19:00 less the break is two hours over the 8-hour day
            var day = month;
            while (day.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday) day = day.AddDays(1);
            var attendance = new AttendanceRepository(ctx);
            // In at 08:00 and out at 19:00 on that weekday are the only punches, which give the
            // two overtime hours checked below.
            await attendance.AddManualPunchAsync(new ManualPunchRequest { EmployeeId = employeeId, PunchTime = day.AddHours(8), Direction = PunchDirection.In }, Branches);
            await attendance.AddManualPunchAsync(new ManualPunchRequest { EmployeeId = employeeId, PunchTime = day.AddHours(19), Direction = PunchDirection.Out }, Branches);

            var payroll = Payroll(ctx);
            var runId = await NewRunAsync(payroll, month, user);
            var mine = (await payroll.GetRunAsync(runId, Branches))!.Employees.Single(e => e.EmployeeId == employeeId);
            // basic 6000 and housing 1500; overtime 2 h at 6000 / 30 days / 8 h × 1.25
            Assert.Equal((2m, 7562.50m), (mine.OvertimeHours, mine.Earnings));
            // taken out of this month's run, and left out when it is worked out again
            await payroll.RemoveEmployeeAsync(runId, (await payroll.GetRunAsync(runId, Branches))!.Employees.Single(e => e.EmployeeId == removed).Id, user, Branches);

            // one unpaid day (7500 / 30) and a bonus entered for the month
            await payroll.UpdateEmployeeAsync(runId, mine.Id, new PayrollEmployeeUpdate
            {
                UnpaidDays = 1, Entered = new() { new PayrollEnteredLine { ComponentId = await EmployeeHrTests.ComponentAsync(ctx, "BONUS"), Amount = 300 } }
            }, user, Branches);
            mine = (await payroll.GetRunAsync(runId, Branches))!.Employees.Single(e => e.EmployeeId == employeeId);
            // Earnings are 7562.50 plus the 300 bonus, 7862.50; the unpaid day's 250 is the only
            // deduction, so net is 7612.50, and 30 days less one leaves 29 paid.
            Assert.Equal((29m, 7862.50m, 250m, 7612.50m), (mine.PaidDays, mine.Earnings, mine.Deductions, mine.Net));
            Assert.Contains(mine.Lines, l => l.Description == "Overtime" && l.Amount == 62.50m);
            Assert.DoesNotContain((await payroll.GetRunAsync(runId, Branches))!.Employees, e => e.EmployeeId == removed);

            // Posting comes after approval, and the true flag passed here is what approves the
            // run.
            await payroll.ApproveAsync(runId, true, user, Branches);
            await payroll.PostAsync(runId, user, Branches);
            var run = (await payroll.GetRunAsync(runId, Branches))!;
            Assert.Equal(PayrollRunStatus.Posted, run.Status);
            // The journal maps each account id to a signed amount, with debits positive and
            // credits negative, as the payment journal below shows.
            var journal = await FixedAssetTests.JournalAsync(ctx, "Payroll", runId);
            // The whole run's net is credited to account 220004, the payable that the salary
            // payment later debits.
            Assert.Equal(-run.TotalNet, journal[await FixedAssetTests.AccAsync(ctx, "220004")]);
            // The run holds every employee it picked up, not only this one, so this account is
            // only checked to hold at least this employee's overtime.
            Assert.True(journal[await FixedAssetTests.AccAsync(ctx, "610003")] >= 62.50m);
            Assert.Equal(0m, journal.Values.Sum());
            // The month now has a posted run, so a second run for it is refused.
            await Assert.ThrowsAsync<InvalidOperationException>(() => NewRunAsync(payroll, month, user));
        }

        [Fact]
        public async Task A_salary_payment_settles_the_net_pay_from_the_bank_with_payslips_wps_and_bank_files_and_its_cancel_reopens_it()
        {
            var ctx = _t.SignIn();
            var user = _t.Login.TenantAppUserId;
            var setup = new HrSetupRepository(ctx);
            var setting = await setup.GetSettingAsync();
            (setting.EmployerMolId, setting.EmployerBankRoutingCode) = ("1000000000123", "302620122");
            await setup.SaveSettingAsync(setting);

            // Two months back, so this test never meets the month the first test runs.
            var month = MonthStart(2);
            var employeeId = await EmployeeHrTests.NewEmployeeAsync(ctx, user, "Fatima Paid", month);
            var payroll = Payroll(ctx);
            var runId = await NewRunAsync(payroll, month, user);
            await payroll.ApproveAsync(runId, true, user, Branches);
            await payroll.PostAsync(runId, user, Branches);
            var mine = (await payroll.GetRunAsync(runId, Branches))!.Employees.Single(e => e.EmployeeId == employeeId);
            // With no overtime, unpaid days or entered lines, net is the 6000 basic plus the 1500
            // housing.
            Assert.Equal(7500m, mine.Net);

            var (payable, bank) = (await FixedAssetTests.AccAsync(ctx, "220004"), await FixedAssetTests.AccAsync(ctx, "110003"));
            // Builds a payment of the given amount from the bank account for this one employee of
            // the run.
            SalaryPayment Pay(decimal amount) => new()
            {
                RunId = runId, AccId = bank, PaymentDate = DateTime.Today, RefNumber = "TRF-1",
                Lines = new() { new SalaryPaymentDetail { PayrollEmployeeId = mine.Id, Amount = amount } }
            };
            var paymentId = await payroll.PayAsync(Pay(7500), user, Branches);
            // Paying debits the salary payable and credits the bank by the same 7500.
            Assert.Equal(new Dictionary<int, decimal> { [payable] = 7500, [bank] = -7500 }, await FixedAssetTests.JournalAsync(ctx, "SalaryPayment", paymentId));
            // The full net is already paid, so even 1 more exceeds what remains and is refused.
            var overpaid = await Assert.ThrowsAsync<InvalidOperationException>(() => payroll.PayAsync(Pay(1), user, Branches));
            Assert.Contains("still to be paid", overpaid.Message);

            var slip = (await payroll.GetPayslipsAsync(runId, mine.Id, Branches)).Single();
            Assert.Equal((7500m, "AED", "Fatima Paid"), (slip.NetPay, slip.CurrencyCode, slip.EmployeeName));
            var wps = await payroll.BuildWpsFileAsync(runId, new WpsFileRequest { PayrollEmployeeIds = new() { mine.Id } }, Branches);
            // The WPS file comes back as base64 and is read as ASCII text.
            var sif = System.Text.Encoding.ASCII.GetString(Convert.FromBase64String(wps.ContentBase64));
            Assert.StartsWith("EDR,10020030040050,302620122,AE070331234567890123456,", sif);
            Assert.Contains("SCR,1000000000123,302620122,", sif);
            var sheet = await payroll.BuildBankSheetAsync(runId, Branches);
            // The bank sheet is an Excel workbook, and the third column of its first sheet holds
            // the employee names.
            using (var wb = new XLWorkbook(new MemoryStream(Convert.FromBase64String(sheet.ContentBase64))))
                Assert.Contains(wb.Worksheet(1).Column(3).CellsUsed(), c => c.GetString() == "Fatima Paid");
            var filter = new PayrollReportFilter { FromYear = month.Year, FromMonth = month.Month, ToYear = month.Year, ToMonth = month.Month };
            Assert.Equal(7500m, (await payroll.GetRegisterAsync(filter, Branches)).Single(r => r.EmployeeId == employeeId).Paid);
            Assert.EndsWith(".xlsx", (await payroll.BuildRegisterExcelAsync(filter, Branches)).FileName);

            // Cancelling with a reason removes the payment's journal, sets the employee's paid
            // amount back to 0 and marks the payment Cancelled.
            await payroll.CancelPaymentAsync(paymentId, "Paid from the wrong account", user, Branches);
            Assert.Empty(await FixedAssetTests.JournalAsync(ctx, "SalaryPayment", paymentId));
            var run = (await payroll.GetRunAsync(runId, Branches))!;
            Assert.Equal((0m, SalaryPaymentStatus.Cancelled), (run.Employees.Single(e => e.EmployeeId == employeeId).Paid, run.Payments.Single(p => p.Id == paymentId).Status));
        }
    }
}
