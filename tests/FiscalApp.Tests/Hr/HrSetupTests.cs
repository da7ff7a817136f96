/*
 * Walks through the HR setup repository one area at a time: named lists, pay components, social
 * insurance rates, settings and public holidays. Each part saves a record, reads it back, checks a
 * refusal where one applies, and deletes what it added. Apart from the settings, the shared tenant
 * is left as it was.
 */
using FiscalApp.Lib.Repositories.HrRepo;
using FiscalApp.Models.HrModels;
using FiscalApp.Tests.Assets;
using Xunit;

namespace FiscalApp.Tests.Hr
{
    [Collection("tenant")]
    public class HrSetupTests
    {
        private readonly TenantFixture _t;
        public HrSetupTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task Hr_setup_keeps_its_lists_components_rates_settings_and_holidays()
        {
            var ctx = _t.SignIn();
            var setup = new HrSetupRepository(ctx);

            var department = await setup.SaveListItemAsync("departments", new HrListItem { Name = "Logistics", IsActive = true });
            Assert.Contains(await setup.GetListAsync("departments", true), d => d.Id == department && d.EmployeeCount == 0);
            // A second department named Logistics is refused while the first one still exists.
            await Assert.ThrowsAsync<InvalidOperationException>(() => setup.SaveListItemAsync("departments", new HrListItem { Name = "Logistics" }));
            await setup.DeleteListItemAsync("departments", department);
            Assert.DoesNotContain(await setup.GetListAsync("departments", false), d => d.Id == department);

            // the seeded components; a new one of the company's own, and a built-in one that can't go
            var components = await setup.GetComponentsAsync(false);
            Assert.Contains(components, c => c.Code == "BASIC" && c.SystemRole == PayComponentRole.Basic && c.AccName == "Basic Salaries");
            var fuel = await setup.SaveComponentAsync(new PayComponent
            {
                Code = "fuel", Name = "Fuel Allowance", Kind = PayComponentKind.Earning, CalcType = PayCalcType.PercentOfBasic, Percent = 5,
                ProratedByDays = true, AccId = await FixedAssetTests.AccAsync(ctx, "610002"), IsActive = true
            });
            // The code saved as "fuel" comes back upper-cased as "FUEL".
            Assert.Equal("FUEL", (await setup.GetComponentsAsync(true)).Single(c => c.Id == fuel).Code);
            await setup.DeleteComponentAsync(fuel);
            // BASIC is built in, so deleting it throws. Its id comes from the list read before the
            // new component was saved.
            await Assert.ThrowsAsync<InvalidOperationException>(() => setup.DeleteComponentAsync(components.Single(c => c.Code == "BASIC").Id));

            var rate = await setup.SaveRateAsync(new SocialInsuranceRate { Scheme = SocialInsuranceScheme.Gpssa, Part = "Pension", EffectiveFrom = new DateTime(2031, 1, 1), EmployeeRate = 12, EmployerRate = 15 });
            Assert.Contains(await setup.GetRatesAsync(), r => r.Id == rate && r.EmployeeRate == 12);
            await setup.DeleteRateAsync(rate);

            // the settings come back as they were saved, the weekend included (UAE: Saturday and Sunday)
            var setting = await setup.GetSettingAsync();
            // The weekend's order is not relied on, so it is sorted before comparing; Sunday sorts
            // first as DayOfWeek 0.
            Assert.Equal(new[] { DayOfWeek.Sunday, DayOfWeek.Saturday }, setting.Weekend.OrderBy(d => d));
            setting.EmployerMolId = "1000000000123";
            await setup.SaveSettingAsync(setting);
            var saved = await setup.GetSettingAsync();
            // WeekendDays stores the weekend as the DayOfWeek numbers 0 and 6 joined by a comma.
            // The overtime rate is not changed here and comes back as 1.25.
            Assert.Equal(("0,6", "1000000000123", 1.25m), (saved.WeekendDays, saved.EmployerMolId, saved.OvertimeRate));

            var holiday = await setup.SaveHolidayAsync(new PublicHoliday { HolidayDate = new DateTime(2031, 12, 2), Name = "National Day" });
            Assert.Equal("National Day", (await setup.GetHolidaysAsync(2031)).Single(h => h.Id == holiday).Name);
            // A second holiday on the same date is refused, whatever its name.
            await Assert.ThrowsAsync<InvalidOperationException>(() => setup.SaveHolidayAsync(new PublicHoliday { HolidayDate = new DateTime(2031, 12, 2), Name = "Again" }));
            // The holiday is deleted at the end, so a later run can add the same date without
            // meeting that refusal.
            await setup.DeleteHolidayAsync(holiday);
        }
    }
}
