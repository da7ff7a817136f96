/*
 * Checks saved line descriptions on the shared tenant company. Saving the same text again returns
 * the existing record, MarkUsedAsync counts uses, and GetAllAsync lists the most used first. Blank
 * or over-long text is refused.
 */
using FiscalApp.Lib.Repositories.CommonRep;
using Xunit;

namespace FiscalApp.Tests.MasterData
{
    [Collection("tenant")]
    public class SavedDescriptionTests
    {
        private readonly TenantFixture _t;
        public SavedDescriptionTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task A_line_description_is_saved_once_ranked_by_use_and_deleted()
        {
            var ctx = _t.SignIn();
            int user = _t.Login.TenantAppUserId;
            var descriptions = new SavedDescriptionRepository(ctx);
            var install = await descriptions.SaveAsync("Installation and commissioning", user);
            // The leading and trailing spaces differ from the first save, yet the same Id comes
            // back, so the text is trimmed before matching.
            var again = await descriptions.SaveAsync("  Installation and commissioning ", user);
            Assert.Equal(install.Id, again.Id);
            var delivery = await descriptions.SaveAsync("Delivery within Dubai", user);

            await descriptions.MarkUsedAsync(delivery.Id);
            await descriptions.MarkUsedAsync(delivery.Id);
            await descriptions.MarkUsedAsync(install.Id);
            var ranked = (await descriptions.GetAllAsync()).Where(d => d.Id == install.Id || d.Id == delivery.Id).ToList();
            // Delivery was marked used twice and installation once, and the filtered list keeps
            // GetAllAsync's order, so the count of 2 must come before the count of 1.
            Assert.Equal(new[] { (delivery.Id, 2), (install.Id, 1) }, ranked.Select(d => (d.Id, d.UseCount)));
            Assert.Equal(user, ranked[0].UserIdAdd);

            await Assert.ThrowsAsync<InvalidOperationException>(() => descriptions.SaveAsync("   ", user));
            // A 501-character text must be refused, like the blank one above.
            await Assert.ThrowsAsync<InvalidOperationException>(() => descriptions.SaveAsync(new string('x', 501), user));
            Assert.True(await descriptions.DeleteAsync(delivery.Id));
            Assert.DoesNotContain(await descriptions.GetAllAsync(), d => d.Id == delivery.Id);
        }
    }
}
