/*
 * Takes MemorizedTransactionRepository through a scheduled template's life and through the
 * reminder digest. The first test saves a monthly invoice template starting on the first of last
 * month with at most two occurrences. It checks the template is due, then records one posted run
 * against an invoice and one skipped run, checking the next due date after each. The second test
 * saves digest settings, computes the latest slot from a fixed UTC clock, claims the slot twice
 * and stores a send error.
 */
using FiscalApp.Lib.Repositories.TransactionRep;
using FiscalApp.Models.TransModels;
using FiscalApp.Tests.Stock;
using Xunit;

namespace FiscalApp.Tests.Sales
{
    // Recurring (memorised) documents: a scheduled invoice falls due, is posted from its copy and moves on;
    // the reminder digest is claimed once per slot.
    [Collection("tenant")]
    public class MemorizedTransactionTests
    {
        private readonly TenantFixture _t;
        public MemorizedTransactionTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task A_monthly_invoice_falls_due_is_recorded_as_posted_moves_to_its_next_date_and_runs_out()
        {
            var ctx = _t.SignIn();
            var item = await StockSetup.NewItemAsync(ctx, "MONTHLY");
            await StockSetup.ReceiveAsync(ctx, item, 10, 12.5m);
            var customerId = await StockSetup.CustomerAsync(ctx);
            var repo = new MemorizedTransactionRepository(ctx);
            // The first of the current month. Starting the schedule a month before it means two
            // dates, last month's and this month's, are already due today.
            var thisMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            var id = await repo.SaveAsync(new MemorizedTransaction
            {
                Name = "Monthly rent " + Guid.NewGuid().ToString("N")[..6], DocType = MemorizedDocType.Invoice, BranchId = 1, PartyId = customerId,
                DisplayAmount = 84, PayloadJson = "{\"lines\":1}", IsScheduled = true, Frequency = MemorizedFrequency.Monthly, IntervalCount = 1,
                DayOfMonth = 1, StartDate = thisMonth.AddMonths(-1), MaxOccurrences = 2, RemindDaysBefore = 3, IsActive = true
            }, _t.Login.TenantAppUserId);

            // GetDueAsync gives the earliest unrun date and the number of dates due up to today,
            // here 2.
            var due = Assert.Single(await repo.GetDueAsync(DateTime.Today, new List<int> { 1 }), m => m.Id == id);
            Assert.Equal((thisMonth.AddMonths(-1), 2), (due.NextDueDate, due.OverdueCount));
            // No run exists yet for last month's date, so the check returns null. Asking with Bill
            // for this invoice template gives a non-null result.
            Assert.Null(await repo.CheckOccurrenceAsync(id, MemorizedDocType.Invoice, thisMonth.AddMonths(-1)));
            Assert.NotNull(await repo.CheckOccurrenceAsync(id, MemorizedDocType.Bill, null));

            var invoice = await SalesSetup.InvoicedAsync(ctx, customerId, item);
            // The posted run records the invoice's id alongside its date.
            await repo.RecordRunAsync(id, thisMonth.AddMonths(-1), MemorizedRunStatus.Posted, "Invoice", invoice.Id, null, _t.Login.TenantAppUserId);

            var saved = (await repo.GetByIdAsync(id))!;
            // The next date moves one month on and one occurrence is counted.
            Assert.Equal((thisMonth, 1), (saved.NextDueDate, saved.OccurrencesDone));
            Assert.Equal(invoice.FullVchNo, Assert.Single(await repo.GetRunsAsync(id)).RefVchNo);
            // The date now has a run, so the check is no longer null and a second run for the same
            // date throws.
            Assert.NotNull(await repo.CheckOccurrenceAsync(id, MemorizedDocType.Invoice, thisMonth.AddMonths(-1)));
            await Assert.ThrowsAsync<InvalidOperationException>(() =>
                repo.RecordRunAsync(id, thisMonth.AddMonths(-1), MemorizedRunStatus.Posted, "Invoice", invoice.Id, null, _t.Login.TenantAppUserId));

            // A skipped run carries no document, only a note.
            await repo.RecordRunAsync(id, thisMonth, MemorizedRunStatus.Skipped, null, null, "Waived", _t.Login.TenantAppUserId);

            // The skipped run is the second of MaxOccurrences 2 and leaves no next date. So the
            // template is not due even a year ahead, with a null branch list passed here.
            Assert.Null((await repo.GetByIdAsync(id))!.NextDueDate);
            Assert.DoesNotContain(await repo.GetDueAsync(DateTime.Today.AddYears(1), null), m => m.Id == id);
        }

        [Fact]
        public async Task The_reminder_digest_slot_is_at_the_local_send_hour_and_is_claimed_only_once()
        {
            var ctx = _t.SignIn();
            var repo = new MemorizedTransactionRepository(ctx);
            await repo.SaveReminderSettingAsync(new MemorizedReminderSetting
            {
                EmailEnabled = true, Recipients = "accounts@gulftrading.test; owner@gulftrading.test", SendHour = 8, UtcOffsetMinutes = 240
            }, _t.Login.TenantAppUserId);
            var setting = await repo.GetReminderSettingAsync();
            // Recipients entered separated by semicolon and space come back comma-joined without
            // spaces.
            Assert.Equal("accounts@gulftrading.test,owner@gulftrading.test", setting.Recipients);

            // 03:30 UTC is 07:30 in Dubai: the latest slot is yesterday's 08:00 local, 04:00 UTC
            var now = new DateTime(2026, 3, 10, 3, 30, 0, DateTimeKind.Utc);
            Assert.Equal(new DateTime(2026, 3, 9, 4, 0, 0), MemorizedTransactionRepository.LatestReminderSlotUtc(setting, now));

            // The claim takes the LastSentAt value read beforehand. The first call succeeds; the
            // second, holding the same stale value, is refused.
            Assert.True(await repo.ClaimReminderAsync(setting.LastSentAt, now));
            Assert.False(await repo.ClaimReminderAsync(setting.LastSentAt, now));
            // The send time is recorded even for a failed send, and the error text is kept on the
            // settings.
            await repo.SetReminderResultAsync(now, "SMTP refused");
            Assert.Equal("SMTP refused", (await repo.GetReminderSettingAsync()).LastError);
        }
    }
}
