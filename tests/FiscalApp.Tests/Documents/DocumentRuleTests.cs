/*
 * Checks, against the signed-in tenant, that the document register and HR custody repositories
 * refuse bad input with exact messages and keep the right state through cancel, renew, delete,
 * hand-over and undo. Records are saved with the user and the branch list from DocumentSetup.
 * Custody hangs on an employee, so that test adds one first. One test calls the static slot
 * calculation with no database. Messages are compared word for word, so rewording one in a
 * repository breaks its test.
 */
using System.Text;
using FiscalApp.Lib.Repositories.AttachmentRepo;
using FiscalApp.Lib.Repositories.DocumentRepo;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Models;
using FiscalApp.Models.DocumentModels;
using FiscalApp.Models.HrModels;
using FiscalApp.Models.MasterModels;
using Xunit;

namespace FiscalApp.Tests.Documents
{
    // The rules the document register and HR custody rest on.
    [Collection("tenant")]
    public class DocumentRuleTests
    {
        private readonly TenantFixture _t;
        public DocumentRuleTests(TenantFixture t) => _t = t;

        /// <summary>
        /// The branches the user may act in; a record in any other branch is refused with
        /// UnauthorizedAccessException, as the branch 2 record below shows.
        /// </summary>
        private static List<int> Branches => DocumentSetup.Branches;

        /// <summary>
        /// Makes an active company-owner type with a 30-day default alert and returns its id;
        /// callers add a random suffix so each run gets a fresh type.
        /// </summary>
        private async Task<int> CompanyTypeAsync(DocumentRecordRepository records, string name) =>
            await records.SaveTypeAsync(new DocumentType { AppliesTo = DocumentOwnerType.Company, Name = name, DefaultAlertDays = 30, IsActive = true }, _t.Login.TenantAppUserId);

        [Fact]
        public async Task A_record_or_alert_setting_that_does_not_fit_is_refused()
        {
            var ctx = _t.SignIn();
            int user = _t.Login.TenantAppUserId;
            var records = new DocumentRecordRepository(ctx);
            var typeId = await CompanyTypeAsync(records, "Fire permit " + Guid.NewGuid().ToString("N")[..6]);
            var passportType = (await records.GetTypesAsync(DocumentOwnerType.Employee, true)).First().Id;

            async Task<string> Refused(DocumentRecord r) => (await Assert.ThrowsAsync<InvalidOperationException>(() => records.SaveRecordAsync(r, user, Branches))).Message;
            Assert.Equal("The expiry date is before the issue date.", await Refused(new DocumentRecord
            {
                OwnerType = DocumentOwnerType.Company, DocumentTypeId = typeId, IssueDate = DateTime.Today, ExpiryDate = DateTime.Today.AddDays(-1)
            }));
            Assert.Equal("This document type is not for this kind of owner.", await Refused(new DocumentRecord { OwnerType = DocumentOwnerType.Company, DocumentTypeId = passportType }));
            var otherType = (await records.GetTypesAsync(DocumentOwnerType.Other, true)).First().Id;
            Assert.StartsWith("Enter what the document belongs to", await Refused(new DocumentRecord { OwnerType = DocumentOwnerType.Other, DocumentTypeId = otherType }));
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => records.SaveRecordAsync(
                new DocumentRecord { OwnerType = DocumentOwnerType.Company, DocumentTypeId = typeId, BranchId = 2 }, user, Branches));

            // Every setting here is valid except the recipients, so each refusal comes from the
            // recipient list alone.
            async Task<string> SettingRefused(string recipients) => (await Assert.ThrowsAsync<InvalidOperationException>(() =>
                records.SaveAlertSettingAsync(new DocumentAlertSetting { EmailEnabled = true, Recipients = recipients, SendHour = 8, HrAlertDays = 60 }, user))).Message;
            Assert.Equal("Enter at least one recipient email.", await SettingRefused(" ; "));
            // The valid first address passes and the bad one is named in quotes, without the space
            // after the separator.
            Assert.Equal("'hr at gulftrading' is not a valid email address.", await SettingRefused("hr@gulftrading.test; hr at gulftrading"));
            // Twenty-one comma-separated addresses, one past the limit of twenty; commas split the
            // list as semicolons do.
            Assert.Equal("Send to 20 recipients or fewer.", await SettingRefused(string.Join(",", Enumerable.Range(1, 21).Select(i => $"hr{i}@gulftrading.test"))));
        }

        [Fact]
        public async Task A_cancelled_document_leaves_the_alerts_and_deleting_a_renewal_brings_back_the_renewed_one_without_the_renewals_copies()
        {
            var ctx = _t.SignIn();
            int user = _t.Login.TenantAppUserId;
            var records = new DocumentRecordRepository(ctx);
            var typeId = await CompanyTypeAsync(records, "Tenancy " + Guid.NewGuid().ToString("N")[..6]);
            // A company record of the new type expiring the given number of days from today;
            // negative days make one already expired.
            DocumentRecord Expiring(int days) => new() { OwnerType = DocumentOwnerType.Company, DocumentTypeId = typeId, ExpiryDate = DateTime.Today.AddDays(days) };

            var cancelled = await records.SaveRecordAsync(Expiring(5), user, Branches);
            // A cancelled record drops out of the expiring list even with days still to run, and
            // it can no longer be renewed.
            await records.CancelAsync(cancelled, user, Branches);
            Assert.DoesNotContain(await records.GetExpiringAsync(new DocumentExpiryFilter(), user, Branches), r => r.RecordId == cancelled);
            Assert.Equal("Only an active document can be renewed.", (await Assert.ThrowsAsync<InvalidOperationException>(() =>
                records.RenewAsync(cancelled, new DocumentRenewRequest { ExpiryDate = DateTime.Today.AddYears(1) }, user, Branches))).Message);

            var original = await records.SaveRecordAsync(Expiring(-2), user, Branches);
            var renewal = await records.RenewAsync(original, new DocumentRenewRequest { ExpiryDate = DateTime.Today.AddYears(1) }, user, Branches);
            var copies = new TransactionDocumentRepository(ctx);
            // An attachment filed against the renewal's id, to see whether deleting the renewal
            // also removes its copies.
            Assert.True(await copies.UploadAsync("CompanyDocument", renewal, "tenancy.pdf", "application/pdf", Encoding.UTF8.GetBytes("%PDF"), "", user));
            await records.DeleteAsync(renewal, user, Branches);
            // Deleting the renewal makes the record it replaced Active again, and WithinDays 0
            // still lists it with DaysLeft -2, so past-due records stay in the alerts.
            Assert.Equal(DocumentRecordStatus.Active, (await records.GetRecordAsync(original, user, Branches))!.Status);
            Assert.Contains(await records.GetExpiringAsync(new DocumentExpiryFilter { WithinDays = 0 }, user, Branches), r => r.RecordId == original && r.DaysLeft == -2);
            // The renewal's attachments are deleted with it.
            Assert.Empty(await copies.GetForTransactionAsync("CompanyDocument", renewal));
        }

        [Fact]
        public void The_alert_emails_slot_is_the_last_send_hour_on_the_companys_clock_and_a_weekly_one_falls_on_monday()
        {
            // An offset of 240 minutes puts the company four hours ahead of UTC, so an 08:00 local
            // send is 04:00 UTC.
            var dubai = new DocumentAlertSetting { SendHour = 8, UtcOffsetMinutes = 240, Frequency = DocumentAlertFrequency.Daily };
            var thursday = new DateTime(2026, 5, 21, 3, 30, 0);   // 07:30 in Dubai, before today's send
            // Before today's local 08:00 the latest slot is the previous day's 04:00 UTC; one hour
            // later, at 08:30 local, it becomes today's 04:00 UTC.
            Assert.Equal(new DateTime(2026, 5, 20, 4, 0, 0), DocumentRecordRepository.LatestSlotUtc(dubai, thursday));
            Assert.Equal(new DateTime(2026, 5, 21, 4, 0, 0), DocumentRecordRepository.LatestSlotUtc(dubai, thursday.AddHours(1)));
            dubai.Frequency = DocumentAlertFrequency.Weekly;
            // Weekly, the slot is the 04:00 UTC send on the Monday of the same week, three days
            // before this Thursday.
            Assert.Equal(new DateTime(2026, 5, 18, 4, 0, 0), DocumentRecordRepository.LatestSlotUtc(dubai, thursday));
        }

        [Fact]
        public async Task A_custody_hand_over_must_follow_where_the_document_is_and_the_order_of_its_trail()
        {
            var ctx = _t.SignIn();
            int user = _t.Login.TenantAppUserId;
            var code = "NR-" + Guid.NewGuid().ToString("N")[..6];
            var employees = new EmployeeRepository(ctx);
            Assert.True(await employees.AddAsync(new Employee { Code = code, Name = "Custody rules " + code, EmployeeType = EmployeeType.General, IsActive = true, UserIdAdd = user }));
            var employeeId = (await employees.GetAllAsync()).Single(e => e.Code == code).Id;
            var custody = new DocumentCustodyRepository(ctx);
            // Received five days ago, so a hand-over dated six days ago falls before it.
            var id = await custody.SaveAsync(new DocumentCustody { EmployeeId = employeeId, HrFileItem = HrFileDocument.IdCard, ReceivedOn = DateTime.Today.AddDays(-5) }, user, Branches);

            async Task<string> Refused(Func<Task> act) => (await Assert.ThrowsAsync<InvalidOperationException>(act)).Message;
            // A second custody of the same HR file item for the same employee is refused while the
            // first is held.
            Assert.Equal("This document is already in HR custody.", await Refused(() =>
                custody.SaveAsync(new DocumentCustody { EmployeeId = employeeId, HrFileItem = HrFileDocument.IdCard }, user, Branches)));
            // With no movement yet there is nothing to undo; the receipt itself goes only by
            // deleting the custody.
            Assert.Equal("There is no hand-over to undo. Delete the document instead.", await Refused(() => custody.UndoLastMovementAsync(id, user, Branches)));
            Assert.Equal("Only a document that is temporarily out can be returned.", await Refused(() =>
                custody.AddMovementAsync(id, new DocumentCustodyMovementRequest { MovementType = DocumentCustodyMovementType.Returned }, user, Branches)));
            // A temporary withdrawal needs an expected return date, even with the person named.
            Assert.Equal("Enter when the document is expected back.", await Refused(() => custody.AddMovementAsync(id, new DocumentCustodyMovementRequest
            {
                MovementType = DocumentCustodyMovementType.TemporarilyWithdrawn, PersonName = "PRO Saeed"
            }, user, Branches)));
            // The receipt counts as the last hand-over, so six days ago is before it.
            Assert.Equal("The date is before the document's last hand-over.", await Refused(() => custody.AddMovementAsync(id, new DocumentCustodyMovementRequest
            {
                MovementType = DocumentCustodyMovementType.Released, MovementDate = DateTime.Today.AddDays(-6)
            }, user, Branches)));

            await custody.AddMovementAsync(id, new DocumentCustodyMovementRequest { MovementType = DocumentCustodyMovementType.Released }, user, Branches);
            var released = (await custody.GetAsync(id, user, Branches))!;
            // A release with no person name records the employee's own name, and the released
            // document leaves the employee's custody list.
            Assert.Equal((DocumentCustodyStatus.Released, "Custody rules " + code), (released.Status, released.Movements.Last().PersonName));
            Assert.DoesNotContain(await custody.GetListAsync(new DocumentCustodyFilter { EmployeeId = employeeId }, user, Branches), c => c.Id == id);
            // Undoing the release puts the document back in custody.
            await custody.UndoLastMovementAsync(id, user, Branches);
            Assert.Equal(DocumentCustodyStatus.InCustody, (await custody.GetAsync(id, user, Branches))!.Status);
        }
    }
}
