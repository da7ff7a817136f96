/*
 * Each test builds its own data and checks one report or scheduling rule. The aging test uses four
 * 21.00 invoices due 0, 30, 31 and 91 days ago, bucketed under intervals of 30 and then 15. The
 * tax test sells under a new two-member tax group and checks the per-member component summary. The
 * trend test probes the monthly range guard on both sides of its limit. The schedule test calls
 * the static slot and period helpers with fixed clocks, so it signs in to nothing.
 */
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.ReportRepo.AnalysisRepo;
using FiscalApp.Lib.Repositories.ReportRepo.ReceivablesReportRepo;
using FiscalApp.Lib.Repositories.ReportRepo.SalesReportRepo;
using FiscalApp.Lib.Repositories.ReportRepo.TaxReportRepo;
using FiscalApp.Lib.Services;
using FiscalApp.Models;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.ReportModels;
using FiscalApp.Tests.Stock;
using Xunit;

namespace FiscalApp.Tests.Reports
{
    // Rules the reports rest on: aging bands, the tax split of a tax group, the trend's range and the email schedule's clock.
    [Collection("tenant")]
    public class ReportRuleTests
    {
        private readonly TenantFixture _t;
        public ReportRuleTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task Aging_puts_each_open_document_in_the_band_of_its_days_overdue_for_the_chosen_interval()
        {
            var ctx = _t.SignIn();
            var item = await StockSetup.NewItemAsync(ctx, "AGE");
            await StockSetup.ReceiveAsync(ctx, item, 10, 10, DateTime.Today.AddDays(-100));
            var customerId = await StockSetup.NewClientAsync(ctx, 'C', "Aging customer");
            // Each invoice is 1 unit at 20, 21.00 with tax. It is dated and due on the same day,
            // so its days overdue equal the offset.
            foreach (var daysOverdue in new[] { 0, 30, 31, 91 })
            {
                var invoice = StockSetup.NewInvoice(ctx, customerId, item, 1, 20);
                (invoice.VchDateTime, invoice.DueDate) = (DateTime.Today.AddDays(-daysOverdue), DateTime.Today.AddDays(-daysOverdue));
                Assert.True(await StockSetup.Invoices(ctx).AddAsync(invoice));
            }
            var reports = new ReceivablesReportRepository(ctx);
            var filter = new PartyReportFilter { PartyId = customerId, AsOfDate = DateTime.Today, AgingInterval = 30 };

            // With interval 30 the bands are 1-30, 31-60 and so on, and the last is open above 3 ×
            // 30 = 90. The 30/31 pair shows that a band's upper edge is inclusive.
            Assert.Equal(new[] { (0, "Current"), (30, "1-30 Days"), (31, "31-60 Days"), (91, "> 90 Days") },
                (await reports.GetAgingDetailsAsync(filter, new List<int> { 1 })).Select(r => (r.DaysOverdue, r.BucketLabel)).OrderBy(r => r.DaysOverdue));
            // With interval 15 the bands become 1-15, 16-30, 31-45 and > 45. So 30 moves to the
            // second band, 31 to the third and 91 to the last.
            filter.AgingInterval = 15;
            Assert.Equal(new[] { "Current", "16-30 Days", "31-45 Days", "> 45 Days" },
                (await reports.GetAgingDetailsAsync(filter, new List<int> { 1 })).OrderBy(r => r.DaysOverdue).Select(r => r.BucketLabel));
            var summary = Assert.Single(await reports.GetAgingSummaryAsync(filter, new List<int> { 1 }));
            // Nothing falls in 1-15, so Bucket1 is 0. The other four each hold one 21.00 invoice,
            // for a total of 4 × 21 = 84.
            Assert.Equal((21m, 0m, 21m, 21m, 21m, 84m), (summary.Current, summary.Bucket1, summary.Bucket2, summary.Bucket3, summary.Bucket4, summary.Total));
        }

        [Fact]
        public async Task A_tax_group_reports_its_tax_split_over_its_member_taxes_by_their_rates()
        {
            var ctx = _t.SignIn();
            var taxes = new TaxRepository(ctx);
            // A short random tag keeps the tax names unique across runs against the shared tenant.
            var tag = Guid.NewGuid().ToString("N")[..6];
            Assert.True(await taxes.AddAsync(new TaxTemplate { Name = "Levy 2% " + tag, Description = "Levy", Type = TaxType.Exclusive, Rate = 2, RecevableAccId = 58, PayableAccId = 57 }));
            var all = (await taxes.GetAllAsync()).ToList();
            var levy = all.Single(t => t.Name == "Levy 2% " + tag);
            Assert.True(await taxes.AddAsync(new TaxTemplate
            {
                Name = "VAT and levy " + tag, Description = "Group", Type = TaxType.Exclusive, RecevableAccId = 58, PayableAccId = 57,
                Children = new List<TaxTemplate> { all.Single(t => t.Id == StockSetup.Vat5), levy }
            }));
            // The group is reread by name to get its stored Id.
            var group = (await taxes.GetAllAsync()).Single(t => t.Name == "VAT and levy " + tag);
            // June 2014, a month only this test sells in
            var item = await StockSetup.NewItemAsync(ctx, "GRPTAX");
            await StockSetup.ReceiveAsync(ctx, item, 10, 10, new DateTime(2014, 6, 1));
            var invoice = StockSetup.NewInvoice(ctx, await StockSetup.CustomerAsync(ctx), item, 5, 20);
            (invoice.VchDateTime, invoice.Details[0].TaxId) = (new DateTime(2014, 6, 15), group.Id);
            Assert.True(await StockSetup.Invoices(ctx).AddAsync(invoice));

            var components = await new TaxReportRepository(ctx).GetComponentSummaryAsync(
                new TaxReportFilter { FromDate = new DateTime(2014, 6, 1), ToDate = new DateTime(2014, 6, 30) }, new List<int> { 1 });
            // Each member tax is reported against the full 100.00 taxable amount (5 × 20). The 5%
            // tax gives 5.00 and the 2% levy 2.00, listed in that order.
            Assert.Equal(new[] { ("Output", StockSetup.Vat5, 100m, 5m), ("Output", levy.Id, 100m, 2m) },
                components.Select(c => (c.Direction, c.ComponentTaxId, c.TaxableAmount, c.TaxAmount)));
        }

        [Fact]
        public async Task The_monthly_sales_trend_refuses_a_backwards_or_over_long_range()
        {
            var reports = new SalesReportRepository(_t.SignIn());
            var branches = new List<int> { 1 };

            // A FromDate after ToDate is refused.
            await Assert.ThrowsAsync<InvalidOperationException>(() => reports.GetMonthlyTrendAsync(
                new SalesReportFilter { FromDate = new DateTime(2020, 5, 1), ToDate = new DateTime(2020, 4, 30) }, branches));
            // January 2020 to January 2022 spans 25 months and is refused.
            var tooLong = await Assert.ThrowsAsync<InvalidOperationException>(() => reports.GetMonthlyTrendAsync(
                new SalesReportFilter { FromDate = new DateTime(2020, 1, 1), ToDate = new DateTime(2022, 1, 31) }, branches));
            Assert.Contains("at most 24 months", tooLong.Message);
            // January 2001 to December 2002 is exactly 24 months, so it passes the guard. It
            // returns an empty list because no sales are dated then.
            Assert.Empty(await reports.GetMonthlyTrendAsync(new SalesReportFilter { FromDate = new DateTime(2001, 1, 1), ToDate = new DateTime(2002, 12, 31) }, branches));
        }

        [Fact]
        public void Scheduled_analysis_emails_go_at_the_last_local_send_time_and_cover_the_period_just_ended()
        {
            // Builds a schedule from its frequency, local send hour, UTC offset in minutes and
            // optional weekday or day of month.
            static AnalysisEmailSchedule Schedule(AnalysisEmailFrequency frequency, int hour, int offset, int? dayOfWeek = null, int? dayOfMonth = null) =>
                new() { Frequency = frequency, SendHour = hour, UtcOffsetMinutes = offset, SendDayOfWeek = dayOfWeek, SendDayOfMonth = dayOfMonth };
            // Wednesday 11 March 2026
            var wednesday = new DateTime(2026, 3, 11);

            // 07:00 in Dubai (UTC+4) is 03:00 UTC: just before it the last slot is yesterday's
            var daily = Schedule(AnalysisEmailFrequency.Daily, 7, 240);
            Assert.Equal(wednesday.AddDays(-1).AddHours(3), AnalysisEmailScheduleRepository.LatestSlotUtc(daily, wednesday.AddHours(2)));
            // At exactly 03:00 UTC the slot counts as reached, so the latest slot is today's.
            Assert.Equal(wednesday.AddHours(3), AnalysisEmailScheduleRepository.LatestSlotUtc(daily, wednesday.AddHours(3)));
            // Day of week 1 is Monday, with offset 0. At 10:00 on Wednesday the latest 09:00
            // Monday slot is 9 March.
            Assert.Equal(new DateTime(2026, 3, 9, 9, 0, 0), AnalysisEmailScheduleRepository.LatestSlotUtc(Schedule(AnalysisEmailFrequency.Weekly, 9, 0, dayOfWeek: 1), wednesday.AddHours(10)));
            // a day of month past the 28th sends on the 28th
            Assert.Equal(new DateTime(2026, 2, 28, 6, 0, 0), AnalysisEmailScheduleRepository.LatestSlotUtc(Schedule(AnalysisEmailFrequency.Monthly, 6, 0, dayOfMonth: 31), wednesday));

            // A daily email covers yesterday only.
            Assert.Equal((wednesday.AddDays(-1), wednesday.AddDays(-1)), AnalysisSummaryEmailService.PeriodFor(AnalysisEmailFrequency.Daily, wednesday));
            // A weekly email covers the last full Monday-to-Sunday week before Wednesday 11 March,
            // which is 2 to 8 March.
            Assert.Equal((new DateTime(2026, 3, 2), new DateTime(2026, 3, 8)), AnalysisSummaryEmailService.PeriodFor(AnalysisEmailFrequency.Weekly, wednesday));
            // A monthly email covers the whole previous calendar month, here the 28 days of
            // February 2026.
            Assert.Equal((new DateTime(2026, 2, 1), new DateTime(2026, 2, 28)), AnalysisSummaryEmailService.PeriodFor(AnalysisEmailFrequency.Monthly, wednesday));
        }
    }
}
