/*
 * Checks the tax repository on the shared tenant company. The first test builds a group from two
 * member taxes and expects the group's rate to be their sum, recomputed when its members change.
 * The second expects a tax that is still in a group to be undeletable, names to be unique, and UAE
 * categories to be checked against the rate. It also expects a ZATCA exemption code to be kept,
 * with its reason filled in, on a zero rate and cleared on a 15% rate.
 */
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Models;
using FiscalApp.Models.MasterModels;
using Xunit;

namespace FiscalApp.Tests.MasterData
{
    [Collection("tenant")]
    public class TaxTests
    {
        private readonly TenantFixture _t;
        public TaxTests(TenantFixture t) => _t = t;

        /// <summary>
        /// Every tax built here is exclusive and uses the same receivable and payable account ids.
        /// Groups start at rate 0, so any other rate read back comes from their members.
        /// </summary>
        private static TaxTemplate Tax(string name, decimal rate) =>
            new() { Name = name, Description = name, Type = TaxType.Exclusive, Rate = rate, RecevableAccId = 58, PayableAccId = 57 };

        [Fact]
        public async Task A_tax_group_charges_the_sum_of_its_member_taxes_and_follows_its_members()
        {
            var ctx = _t.SignIn();
            var taxes = new TaxRepository(ctx);
            Assert.True(await taxes.AddAsync(Tax("Excise 50%", 50)));
            Assert.True(await taxes.AddAsync(Tax("City levy 2%", 2)));
            var all = (await taxes.GetAllAsync()).ToList();
            var excise = all.Single(t => t.Name == "Excise 50%");
            var levy = all.Single(t => t.Name == "City levy 2%");

            var group = Tax("Tobacco taxes", 0);
            group.Children = new List<TaxTemplate> { excise, levy };
            Assert.True(await taxes.AddAsync(group));
            var read = (await taxes.GetAllAsync()).Single(t => t.Name == "Tobacco taxes");
            Assert.True(read.IsGroup);
            // The group is saved at 0 but reads as 52, the 50 + 2 of its members, through both
            // GetAllAsync and GetByIdAsync.
            Assert.Equal(52m, read.Rate);
            Assert.Equal(52m, (await taxes.GetByIdAsync(read.Id))!.Rate);

            read.Children = new List<TaxTemplate> { excise };
            read.Name = "Tobacco excise";
            Assert.True(await taxes.UpdateAsync(read));
            var updated = (await taxes.GetByIdAsync(read.Id))!;
            // With only the excise member left, the rate drops to 50.
            Assert.Equal(("Tobacco excise", 50m), (updated.Name, updated.Rate));
            Assert.Equal(excise.Id, Assert.Single(updated.Children).Id);

            // The levy is no longer a member, so it can go first. The group is deleted before
            // excise because a tax inside a group cannot be deleted, as the second test checks.
            Assert.True(await taxes.DeleteAsync(levy.Id));
            Assert.True(await taxes.DeleteAsync(read.Id));
            Assert.True(await taxes.DeleteAsync(excise.Id));
            Assert.DoesNotContain(await taxes.GetAllAsync(), t => t.Name!.StartsWith("Tobacco"));
        }

        [Fact]
        public async Task A_member_tax_cannot_be_deleted_names_are_unique_and_the_e_invoice_codes_follow_the_rate()
        {
            var ctx = _t.SignIn();
            var taxes = new TaxRepository(ctx);
            Assert.True(await taxes.AddAsync(Tax("Tourism fee 7%", 7)));
            var fee = (await taxes.GetAllAsync()).Single(t => t.Name == "Tourism fee 7%");
            var group = Tax("Hotel taxes", 0);
            group.Children = new List<TaxTemplate> { fee };
            Assert.True(await taxes.AddAsync(group));

            var inUse = await Assert.ThrowsAsync<InvalidOperationException>(() => taxes.DeleteAsync(fee.Id));
            Assert.Contains("cannot be deleted", inUse.Message);
            await Assert.ThrowsAsync<InvalidOperationException>(() => taxes.AddAsync(Tax("Tourism fee 7%", 7)));

            var standard = Tax("UAE standard", 7);
            standard.UaeTaxCategory = "s";
            // Category 's' is given in lower case and still gets the 5% check, so it is read as
            // the standard category. Exempt 'E' at 5% is refused as well.
            Assert.Contains("needs a 5% rate", (await Assert.ThrowsAsync<InvalidOperationException>(() => taxes.AddAsync(standard))).Message);
            var exempt = Tax("UAE exempt", 5);
            exempt.UaeTaxCategory = "E";
            await Assert.ThrowsAsync<InvalidOperationException>(() => taxes.AddAsync(exempt));

            var export = Tax("Zero-rated export", 0);
            export.ZatcaExemptionCode = "VATEX-SA-32";
            Assert.True(await taxes.AddAsync(export));
            // The repository fills ZatcaExemptionReason from the code on a zero-rate tax. On the
            // 15% tax the code is dropped, and an unknown code is refused.
            Assert.Equal("Export of goods", (await taxes.GetAllAsync()).Single(t => t.Name == "Zero-rated export").ZatcaExemptionReason);
            var taxed = Tax("Taxed with a stale code", 15);
            taxed.ZatcaExemptionCode = "VATEX-SA-32";
            Assert.True(await taxes.AddAsync(taxed));
            Assert.Null((await taxes.GetAllAsync()).Single(t => t.Name == "Taxed with a stale code").ZatcaExemptionCode);
            var unknown = Tax("Zero-rated unknown", 0);
            unknown.ZatcaExemptionCode = "VATEX-XX-1";
            await Assert.ThrowsAsync<InvalidOperationException>(() => taxes.AddAsync(unknown));
        }
    }
}
