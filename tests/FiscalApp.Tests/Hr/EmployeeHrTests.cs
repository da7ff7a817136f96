/*
 * Holds the employee-file helpers the other HR tests build on, plus one test of saving and reading
 * an employee file. NewFileAsync assembles an unsaved file with basic and housing pay lines,
 * looking up their component ids by code. NewEmployeeAsync saves such a file and returns the new
 * id. The test checks the stored IBAN, the listed gross, the expiring-papers list, a future-dated
 * raise, and the refusal of a payroll employee with no basic salary.
 */
using FiscalApp.Lib.Repositories.HrRepo;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models;
using FiscalApp.Models.HrModels;
using Xunit;

namespace FiscalApp.Tests.Hr
{
    [Collection("tenant")]
    public class EmployeeHrTests
    {
        private readonly TenantFixture _t;
        public EmployeeHrTests(TenantFixture t) => _t = t;

        /// <summary>
        /// The single branch scope passed to every repository call in the HR tests; every file made
        /// here is on branch 1.
        /// </summary>
        internal static readonly List<int> Branches = new() { 1 };

        internal static async Task<int> ComponentAsync(TenantContext ctx, string code) =>
            (await new HrSetupRepository(ctx).GetComponentsAsync(false)).Single(c => c.Code == code).Id;

        // An employee of branch 1 paid by bank into a UAE IBAN: basic and housing from the joining date.
        internal static async Task<EmployeeHrFile> NewFileAsync(TenantContext ctx, string name, DateTime joined, bool inPayroll = true,
            string? attendanceCode = null, decimal basic = 6000, decimal housing = 1500) => new()
        {
            Name = name, Code = "E-" + Guid.NewGuid().ToString("N")[..8], EmployeeType = EmployeeType.General, IsActive = true,
            Hr = new EmployeeHr
            {
                BranchId = 1, JoinDate = joined, InPayroll = inPayroll, PaymentMethod = SalaryPaymentMethod.BankTransfer, Iban = "AE07 0331 2345 6789 0123 456",
                BankName = "Emirates NBD", BankRoutingCode = "302620122", LabourCardNo = "10020030040050", AttendanceCode = attendanceCode
            },
            Pay = new List<EmployeePayLine>
            {
                new() { ComponentId = await ComponentAsync(ctx, "BASIC"), Amount = basic },
                new() { ComponentId = await ComponentAsync(ctx, "HOUSING"), Amount = housing }
            },
            PayEffectiveFrom = joined
        };

        /// <summary>
        /// Returns the id SaveFileAsync gives back. The attendance tests call this with inPayroll
        /// false and an attendance code of their own.
        /// </summary>
        internal static async Task<int> NewEmployeeAsync(TenantContext ctx, int userId, string name, DateTime joined, bool inPayroll = true, string? attendanceCode = null) =>
            await new EmployeeHrRepository(ctx).SaveFileAsync(await NewFileAsync(ctx, name, joined, inPayroll, attendanceCode), userId, Branches);

        [Fact]
        public async Task An_employee_file_keeps_the_person_the_papers_and_a_salary_history_with_raises_from_their_date()
        {
            var ctx = _t.SignIn();
            var user = _t.Login.TenantAppUserId;
            var files = new EmployeeHrRepository(ctx);
            var file = await NewFileAsync(ctx, "Aisha Rahman", new DateTime(2026, 1, 1));
            file.Hr.PassportNo = "N1234567";
            file.Hr.PassportExpiryDate = DateTime.Today.AddDays(20);
            var id = await files.SaveFileAsync(file, user, Branches);

            var saved = await files.GetFileAsync(id, Branches);
            // The IBAN comes back with its spaces removed, and both pay lines are kept.
            Assert.Equal(("AE070331234567890123456", 2), (saved.Hr.Iban, saved.Pay.Count));
            var listed = (await files.GetListAsync(new HrEmployeeFilter { PayrollOnly = true, Search = "Aisha" }, Branches)).Single(e => e.EmployeeId == id);
            // Monthly gross is basic plus housing: 6000 + 1500 = 7500.
            Assert.Equal((7500m, "Dubai Branch"), (listed.MonthlyGross, listed.BranchName));
            // A passport expiring in 20 days falls inside the 30-day window and reports 20 days
            // left.
            Assert.Contains(await files.GetExpiringAsync(30, Branches), x => x.EmployeeId == id && x.Document == "Passport" && x.DaysLeft == 20);
            Assert.True(await files.CountLicensedAsync() >= 1);

            // a raise of the basic from next month: today's wage stays, the history has both rows
            saved.Pay.Single(p => p.ComponentName == "Basic Salary").Amount = 6500;
            saved.PayEffectiveFrom = DateTime.Today.AddMonths(1);
            await files.SaveFileAsync(saved, user, Branches);
            var raised = await files.GetFileAsync(id, Branches);
            // The raise starts next month, so today's basic stays 6000. The history holds three
            // rows: the two first lines plus the new basic.
            Assert.Equal((6000m, 3), (raised.Pay.Single(p => p.ComponentName == "Basic Salary").Amount, raised.PayHistory.Count));

            // in payroll without a basic salary is refused
            var noBasic = await NewFileAsync(ctx, "No Basic", DateTime.Today, basic: 0);
            var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => files.SaveFileAsync(noBasic, user, Branches));
            Assert.Contains("basic salary", refused.Message);
        }
    }
}
