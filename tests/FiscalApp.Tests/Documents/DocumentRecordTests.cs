/*
 * Exercises DocumentRecordRepository on company documents that have an expiry. A document type
 * with 30 alert days and a licence expiring in 10 days are saved, and the licence must appear on
 * the expiring list. The test then plays the scheduled alert worker in order: save the settings,
 * read them, compute the latest slot, claim it, send through DocumentAlertEmailService, record the
 * result and check that the mail arrived. Last, it renews the licence and checks that neither the
 * old nor the new record stays on the expiring list.
 */
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.DocumentRepo;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Services;
using FiscalApp.Models.DocumentModels;
using FiscalApp.Tests.Email;
using Xunit;

namespace FiscalApp.Tests.Documents
{
    // The company's documents with an expiry, the expiring list, renewal, and the scheduled alert email.
    [Collection("tenant")]
    public class DocumentRecordTests
    {
        private readonly TenantFixture _t;
        public DocumentRecordTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task A_licence_inside_its_types_warning_is_listed_and_emailed_once_per_slot_and_drops_out_once_renewed()
        {
            var ctx = _t.SignIn();
            int user = _t.Login.TenantAppUserId;
            // The short Guid tag keeps the type name and document number unique in the shared
            // tenant.
            var tag = Guid.NewGuid().ToString("N")[..6];
            var records = new DocumentRecordRepository(ctx);
            var typeId = await records.SaveTypeAsync(new DocumentType
            {
                AppliesTo = DocumentOwnerType.Company, Name = "Trade licence " + tag, DefaultAlertDays = 30, RenewalMonths = 12, IsActive = true
            }, user);
            var licenceId = await records.SaveRecordAsync(new DocumentRecord
            {
                OwnerType = DocumentOwnerType.Company, BranchId = 1, DocumentTypeId = typeId, DocumentNo = "TL-" + tag,
                IssueDate = DateTime.Today.AddDays(-355), ExpiryDate = DateTime.Today.AddDays(10), IssuedBy = "DED Dubai"
            }, user, DocumentSetup.Branches);

            var expiring = (await records.GetExpiringAsync(new DocumentExpiryFilter(), user, DocumentSetup.Branches)).Single(r => r.RecordId == licenceId);
            // DaysLeft is 10 from the expiry date. AlertDays is 30, taken from the type's
            // DefaultAlertDays because the record sets none of its own.
            Assert.Equal((10, 30, "Trade licence " + tag), (expiring.DaysLeft, expiring.AlertDays, expiring.DocumentTypeName));

            // the host's scheduled worker: one claim per slot, the email through the tenant's account, the outcome recorded
            var to = MailSetup.NewAddress("hr");
            // Daily alerts at hour 8 local time, for an offset of 240 minutes, which is UTC+4.
            await records.SaveAlertSettingAsync(new DocumentAlertSetting
            {
                EmailEnabled = true, Recipients = to, Frequency = DocumentAlertFrequency.Daily, SendHour = 8, UtcOffsetMinutes = 240, HrAlertDays = 60
            }, user);
            var setting = await records.GetAlertSettingAsync();
            var now = DateTime.UtcNow;
            Assert.True(DocumentRecordRepository.LatestSlotUtc(setting, now) <= now);
            // The claim is given the LastSentAt read beforehand. A second claim with that same
            // value returns false, so only one sender wins the slot.
            Assert.True(await records.ClaimAlertEmailAsync(setting.LastSentAt, now));
            Assert.False(await records.ClaimAlertEmailAsync(setting.LastSentAt, now));
            var alerts = new DocumentAlertEmailService(records, await MailSetup.AccountAsync(ctx), new TenantCompanyRepository(ctx), new EmailSenderService(),
                new PreferenceRepository(ctx));
            // The subject the service returns is checked against the mail received below.
            var subject = await alerts.SendAsync(setting, now);
            // The outcome is recorded after sending, and after that LastSentAt is no longer null.
            await records.SetAlertEmailResultAsync(now, null);
            var mail = await MailSetup.ReceivedAsync(to);
            Assert.Equal(subject, mail.Subject);
            Assert.Contains("TL-" + tag, mail.HtmlBody);
            Assert.NotNull((await records.GetAlertSettingAsync()).LastSentAt);

            var renewedId = await records.RenewAsync(licenceId, new DocumentRenewRequest
            {
                DocumentNo = "TL-" + tag + "-2", IssueDate = DateTime.Today, ExpiryDate = DateTime.Today.AddYears(1)
            }, user, DocumentSetup.Branches);
            // The old record's status is compared as the number 2, while the new record is Active.
            Assert.Equal(2, (int)(await records.GetRecordAsync(licenceId, user, DocumentSetup.Branches))!.Status);
            Assert.Equal(DocumentRecordStatus.Active, (await records.GetRecordAsync(renewedId, user, DocumentSetup.Branches))!.Status);
            // Neither the old record nor the new one, which has a year to run, is listed as
            // expiring.
            Assert.DoesNotContain(await records.GetExpiringAsync(new DocumentExpiryFilter(), user, DocumentSetup.Branches),
                r => r.RecordId == licenceId || r.RecordId == renewedId);
        }
    }
}
