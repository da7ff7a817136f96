/*
 * Checks the sales analysis reports and the analysis e-mail schedules against one month of trade
 * that only this test posts into. The figures run as one chain: an invoice and its partial return
 * feed the overview and customer breakdown, which are then measured against a branch target saved
 * for that month. The schedule part walks one daily schedule through being due, claimed, given a
 * result and becoming due again.
 */
using FiscalApp.Lib.Repositories.ReportRepo.AnalysisRepo;
using FiscalApp.Lib.Repositories.ReportRepo.ReceivablesReportRepo;
using FiscalApp.Models.ReportModels;
using FiscalApp.Models.TransModels.SalesModels;
using FiscalApp.Tests.Sales;
using FiscalApp.Tests.Stock;
using Xunit;

namespace FiscalApp.Tests.Reports
{
    [Collection("tenant")]
    public class AnalysisTests
    {
        private readonly TenantFixture _t;
        public AnalysisTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task Sales_analysis_measures_a_months_net_sales_and_profit_against_its_branch_target_and_a_schedule_is_claimed_once_per_round()
        {
            var ctx = _t.SignIn();
            var user = _t.Login.TenantAppUserId;
            // March 2015, a month only this test sells in: 4 sold at 20 (cost 10), 1 returned
            var (from, to) = (new DateTime(2015, 3, 1), new DateTime(2015, 3, 31));
            var item = await StockSetup.NewItemAsync(ctx, "ANALYSIS");
            // Stock arrives in February at cost 10, so the March sale has a cost to take profit
            // from.
            await StockSetup.ReceiveAsync(ctx, item, 10, 10, new DateTime(2015, 2, 1));
            var customerId = await StockSetup.NewClientAsync(ctx, 'C', "Analysis customer");
            var invoice = StockSetup.NewInvoice(ctx, customerId, item, 4, 20);
            invoice.VchDateTime = new DateTime(2015, 3, 10);
            Assert.True(await StockSetup.Invoices(ctx).AddAsync(invoice));
            var note = SalesSetup.ReturnOf(ctx, invoice, 1);
            note.VchDateTime = new DateTime(2015, 3, 12);
            Assert.True(await SalesSetup.CreditNotes(ctx).AddAsync(note));
            var branches = new List<int> { 1 };
            var analysis = new AnalysisRepository(ctx, new ReceivablesReportRepository(ctx));

            var request = new AnalysisRequest { FromDate = from, ToDate = to, Dimension = AnalysisDimension.Customer, Top = 10 };
            var current = (await analysis.GetOverviewAsync(request, branches)).Current;
            // Gross 4 × 20 = 80, returns 1 × 20 = 20, net 60; the 3 units kept cost 30, so profit
            // is 30. These are amounts before VAT, and the credit note does not count as a second
            // invoice.
            Assert.Equal((80m, 20m, 60m, 30m, 1), (current.GrossSales, current.Returns, current.NetSales, current.GrossProfit, current.Invoices));
            var byCustomer = Assert.Single((await analysis.GetBreakdownAsync(request, branches)).Rows);
            // The month's only customer holds all its net sales, so its share is 100.
            Assert.Equal(("Analysis customer", 60m, 100m), (byCustomer.Name, byCustomer.Current.NetSales, byCustomer.SharePercent));

            var year = await analysis.GetTargetYearAsync(2015, SalesTargetType.Branch, branches);
            var line = Assert.Single(year.Lines);
            (line.NetSales[2], line.GrossProfit[2]) = (120, 40);
            await analysis.SaveTargetYearAsync(year, user, branches);
            Assert.Equal(120m, Assert.Single((await analysis.GetTargetYearAsync(2015, SalesTargetType.Branch, branches)).Lines).NetSales[2]);
            var achieved = Assert.Single((await analysis.GetTargetAchievementAsync(
                new TargetAchievementRequest { FromDate = from, ToDate = to, TargetType = SalesTargetType.Branch }, branches)).Rows);
            // Net sales 60 of 120 is 50% and profit 30 of 40 is 75%; RefId is branch 1.
            Assert.Equal((1, 120m, 60m, 50m, 75m), (achieved.RefId, achieved.NetSalesTarget, achieved.NetSales, achieved.NetSalesAchievedPercent, achieved.GrossProfitAchievedPercent));

            // a daily schedule is due at its next send time, taken by one worker only, and waits for the next round after its result
            var schedules = new AnalysisEmailScheduleRepository(ctx);
            var id = await schedules.SaveAsync(new AnalysisEmailSchedule
            {
                Name = "Daily sales", IsActive = true, Frequency = AnalysisEmailFrequency.Daily, SendHour = 7, UtcOffsetMinutes = 240, Recipients = "owner@gulftrading.test; sales@gulftrading.test"
            }, user);
            // Two days ahead is past the next 07:00 at UTC+4 whenever the test runs, so the
            // schedule has to be due in this round.
            var round = DateTime.UtcNow.AddDays(2);
            Assert.Contains(await schedules.GetDueAsync(round), s => s.Id == id);
            Assert.True(await schedules.ClaimAsync(id, null, round));
            // A second claim of the same round fails, so only one worker sends it.
            Assert.False(await schedules.ClaimAsync(id, null, round));
            await schedules.SetResultAsync(id, round, "SMTP refused the login");
            var saved = (await schedules.GetByIdAsync(id))!;
            // The saved recipients come back joined by commas without the spaces, and the send
            // error is kept as LastError.
            Assert.Equal(("owner@gulftrading.test,sales@gulftrading.test", "SMTP refused the login"), (saved.Recipients, saved.LastError));
            // Once a round has a result the schedule is no longer due in it; it is due again from
            // the next day's round.
            Assert.DoesNotContain(await schedules.GetDueAsync(round), s => s.Id == id);
            Assert.Contains(await schedules.GetDueAsync(round.AddDays(1)), s => s.Id == id);
        }
    }
}
