/*
 * Follows one employee's passport through DocumentCustodyRepository. A new employee is added under
 * a unique code, and the passport is saved as received 20 days ago, then withdrawn 10 days ago
 * with its return due 3 days ago. The record, the overdue monitor list, the per-employee summary
 * and the Excel export must each show it out and 3 days overdue. A return is then recorded, after
 * which the passport must be back in custody and off the monitor. Each repository call passes the
 * acting user and DocumentSetup.Branches.
 */
using ClosedXML.Excel;
using FiscalApp.Lib.Repositories.DocumentRepo;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Models;
using FiscalApp.Models.DocumentModels;
using FiscalApp.Models.HrModels;
using FiscalApp.Models.MasterModels;
using Xunit;

namespace FiscalApp.Tests.Documents
{
    // An employee's passport kept by HR, handed out and back, and the custody list exported.
    [Collection("tenant")]
    public class DocumentCustodyTests
    {
        private readonly TenantFixture _t;
        public DocumentCustodyTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task A_passport_issued_for_a_visa_and_not_back_is_overdue_on_the_list_and_its_export()
        {
            var ctx = _t.SignIn();
            int user = _t.Login.TenantAppUserId;
            var code = "CUSTODY-" + Guid.NewGuid().ToString("N")[..6];
            var employees = new EmployeeRepository(ctx);
            Assert.True(await employees.AddAsync(new Employee { Code = code, Name = "Custody " + code, EmployeeType = EmployeeType.General, IsActive = true, UserIdAdd = user }));
            // AddAsync gives only a success flag, so the new id is found by the unique code.
            var employeeId = (await employees.GetAllAsync()).Single(e => e.Code == code).Id;
            var custody = new DocumentCustodyRepository(ctx);

            var passport = await custody.SaveAsync(new DocumentCustody
            {
                EmployeeId = employeeId, HrFileItem = HrFileDocument.Passport, StorageLocation = "HR safe", ConsentGiven = true, ReceivedOn = DateTime.Today.AddDays(-20)
            }, user, DocumentSetup.Branches);
            await custody.AddMovementAsync(passport, new DocumentCustodyMovementRequest
            {
                MovementType = DocumentCustodyMovementType.TemporarilyWithdrawn, MovementDate = DateTime.Today.AddDays(-10),
                ExpectedReturnDate = DateTime.Today.AddDays(-3), PersonName = "PRO Saeed", Reason = "Visa renewal"
            }, user, DocumentSetup.Branches);

            var held = (await custody.GetAsync(passport, user, DocumentSetup.Branches))!;
            // DaysOverdue is 3 because the expected return date was today minus 3.
            Assert.Equal((DocumentCustodyStatus.TemporarilyOut, 3, "PRO Saeed"), (held.Status, held.DaysOverdue!.Value, held.LastMovementPerson));
            // Saving with ReceivedOn produced the Received movement, which is listed before the
            // withdrawal.
            Assert.Equal(new[] { DocumentCustodyMovementType.Received, DocumentCustodyMovementType.TemporarilyWithdrawn }, held.Movements.Select(m => m.MovementType));
            Assert.Contains(await custody.GetOverdueForMonitorAsync(DocumentSetup.Branches), c => c.Id == passport);
            var summary = Assert.Single(await custody.GetSummaryAsync(new DocumentCustodyFilter { EmployeeId = employeeId }, user, DocumentSetup.Branches));
            // The single passport counts once in each of the three totals.
            Assert.Equal((1, 1, 1), (summary.TemporarilyOut, summary.Overdue, summary.Held));

            var file = await custody.ExportAsync(new DocumentCustodyFilter { EmployeeId = employeeId }, user, DocumentSetup.Branches);
            // ExportAsync returns the workbook as Base64, and the passport is on row 2, below the
            // header row.
            using var workbook = new XLWorkbook(new MemoryStream(Convert.FromBase64String(file.ContentBase64)));
            var row = workbook.Worksheet("HR Custody").Row(2);
            // Columns 1, 4, 8, 10 and 13 hold the code, the item, the status text, the person and
            // the days overdue as a number.
            Assert.Equal((code, "Passport", "Temporarily out", "PRO Saeed", 3.0),
                (row.Cell(1).GetString(), row.Cell(4).GetString(), row.Cell(8).GetString(), row.Cell(10).GetString(), row.Cell(13).GetDouble()));

            // Only the movement type is given for the return.
            await custody.AddMovementAsync(passport, new DocumentCustodyMovementRequest { MovementType = DocumentCustodyMovementType.Returned }, user, DocumentSetup.Branches);
            Assert.Equal(DocumentCustodyStatus.InCustody, (await custody.GetAsync(passport, user, DocumentSetup.Branches))!.Status);
            Assert.DoesNotContain(await custody.GetOverdueForMonitorAsync(DocumentSetup.Branches), c => c.Id == passport);
        }
    }
}
