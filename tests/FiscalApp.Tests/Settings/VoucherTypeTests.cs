/*
 * Adds a user-defined voucher type with custom fields and default data and checks how it is
 * stored. It then edits and deletes that type, while the built-in type 12 can't be deleted and is
 * not user-defined. Codes are normalised before they are stored, and a code that repeats a stored
 * one is refused.
 */
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Models;
using FiscalApp.Models.MasterModels;
using Xunit;

namespace FiscalApp.Tests.Settings
{
    [Collection("tenant")]
    public class VoucherTypeTests
    {
        private readonly TenantFixture _t;
        public VoucherTypeTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task A_user_defined_voucher_type_keeps_its_numbering_custom_fields_and_defaults()
        {
            var types = new VoucherTypeRepository(_t.SignIn());
            var invoice = (await types.GetByIdAsync(12))!;
            Assert.False(invoice.IsUserDefined);

            var jobCard = new VoucherType
            {
                Name = "Job Card", Code = " jc ", PrefixString = "JC-", SufixLength = 4, accountPostingMethod = 1,
                CustomFields = new List<VoucherTypeCustomFieldConfig>
                {
                    new() { FieldKey = "vehicle", FieldLabel = "Vehicle plate", DataType = 1, IsOptional = false },
                    new() { FieldKey = "km", FieldLabel = "Odometer", DataType = 2, DefaultValue = 0, IsOptional = true }
                },
                DefaultData = new VoucherTypeDefaultData { Subject = "Service job", Terms = "Parts carry 90 days warranty." }
            };
            Assert.True(await types.AddAsync(jobCard));
            var saved = (await types.GetByIdAsync(jobCard.Id))!;
            // The code " jc " is trimmed and upper-cased to "JC", the other fields come back as
            // given, and the saved type reads as user-defined.
            Assert.Equal(("JC", "JC-", 4, 1, true), (saved.Code, saved.PrefixString, saved.SufixLength, saved.accountPostingMethod, saved.IsUserDefined));
            // The fields come back as Odometer then Vehicle plate, the reverse of the order they
            // were added in.
            Assert.Equal(new[] { "Odometer", "Vehicle plate" }, saved.CustomFields.Select(f => f.FieldLabel));
            Assert.Equal("Service job", saved.DefaultData.Subject);

            saved.PrefixString = "JOB-";
            // Removing a field in memory and saving the type drops it from storage, leaving one
            // field.
            saved.CustomFields.RemoveAll(f => f.FieldKey == "km");
            Assert.True(await types.UpdateAsync(saved));
            saved = (await types.GetByIdAsync(jobCard.Id))!;
            Assert.Equal("JOB-", saved.PrefixString);
            Assert.Single(saved.CustomFields);

            // "JC" matches the stored normalised code, so the copy is refused.
            await Assert.ThrowsAsync<InvalidOperationException>(() => types.AddAsync(new VoucherType { Name = "Copy", Code = "JC" }));
            // A built-in voucher type can't be deleted, while the user-defined one can.
            await Assert.ThrowsAsync<InvalidOperationException>(() => types.DeleteAsync(invoice.Id));
            Assert.True(await types.DeleteAsync(jobCard.Id));
        }
    }
}
