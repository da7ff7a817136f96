/*
 * Tests ClientGroupRepository: creating groups, listing clients that may still join, assigning and
 * removing members, renaming, and deactivating. It also covers two refusals: mixing currencies
 * among members, and deleting a group that still has members. Clients come from
 * ClientTests.NewClientAsync. The currency rule is checked from both sides, through the group's
 * assign and through ClientRepository's update of a member.
 */
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Models.MasterModels;
using Xunit;

namespace FiscalApp.Tests.MasterData
{
    [Collection("tenant")]
    public class ClientGroupTests
    {
        private readonly TenantFixture _t;
        public ClientGroupTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task A_client_group_takes_members_lists_them_and_lets_them_go()
        {
            var ctx = _t.SignIn();
            int user = _t.Login.TenantAppUserId;
            var groups = new ClientGroupRepository(ctx);
            // The name is sent with padding, and the lookup below finds it trimmed.
            Assert.True(await groups.AddAsync(new ClientGroup { Name = " Hotel chain ", IsActive = true }));
            var group = (await groups.GetAllAsync()).Single(g => g.Name == "Hotel chain");
            var palm = await ClientTests.NewClientAsync(ctx, 'C', "Palm Hotel Deira");
            var marina = await ClientTests.NewClientAsync(ctx, 'C', "Palm Hotel Marina");

            // Both new clients match the search text and type 'C', and neither belongs to the
            // group yet.
            Assert.Equal(2, (await groups.GetAvailableClientsAsync(group.Id, "Palm Hotel", 'C')).Count());
            // Palm is listed twice, yet the member list below has two entries, so a repeated id
            // gives no second membership.
            Assert.True(await groups.AssignClientsAsync(group.Id, new List<int> { palm.Id, marina.Id, palm.Id }, user));
            Assert.Equal(new[] { "Palm Hotel Deira", "Palm Hotel Marina" }, (await groups.GetMembersAsync(group.Id)).Select(m => m.ClientName));
            // Once assigned, clients no longer show as available for this group.
            Assert.Empty(await groups.GetAvailableClientsAsync(group.Id, "Palm Hotel", 'C'));

            Assert.True(await groups.RemoveClientsAsync(group.Id, new List<int> { marina.Id }, user));
            Assert.Equal(palm.Id, Assert.Single(await groups.GetMembersAsync(group.Id)).Id);
            group.Name = "Hotel chains";
            Assert.True(await groups.UpdateAsync(group));
            Assert.True(await groups.ToggleStatusAsync(group.Id, false));
            // A deactivated group leaves the active list, but GetByIdAsync still returns it with
            // its new name.
            Assert.DoesNotContain(await groups.GetActiveAsync(), g => g.Id == group.Id);
            Assert.Equal("Hotel chains", (await groups.GetByIdAsync(group.Id)).Name);
        }

        [Fact]
        public async Task A_client_group_keeps_one_currency_and_is_not_deleted_while_it_has_members()
        {
            var ctx = _t.SignIn();
            int user = _t.Login.TenantAppUserId;
            var groups = new ClientGroupRepository(ctx);
            Assert.True(await groups.AddAsync(new ClientGroup { Name = "Export buyers", IsActive = true }));
            // A second group with the same name is refused.
            await Assert.ThrowsAsync<InvalidOperationException>(() => groups.AddAsync(new ClientGroup { Name = "Export buyers", IsActive = true }));
            var group = (await groups.GetAllAsync()).Single(g => g.Name == "Export buyers");
            // The USD id is looked up by code rather than fixed.
            int usd = (await new CurrencyRepository(ctx).GetActiveAsync()).Single(c => c.Code == "USD").Id;
            var local = await ClientTests.NewClientAsync(ctx, 'C', "Export buyer AED");
            var local2 = await ClientTests.NewClientAsync(ctx, 'C', "Export buyer AED 2");
            var foreign = await ClientTests.NewClientAsync(ctx, 'C', "Export buyer USD", usd);

            Assert.True(await groups.AssignClientsAsync(group.Id, new List<int> { local.Id, local2.Id }, user));
            // The two members use the default currency, so a USD client is refused, and the count
            // stays at 2.
            var mixed = await Assert.ThrowsAsync<InvalidOperationException>(() => groups.AssignClientsAsync(group.Id, new List<int> { foreign.Id }, user));
            Assert.Contains("must use the same currency", mixed.Message);
            Assert.Equal(2, (await groups.GetMembersAsync(group.Id)).Count());

            // a member's own change of currency meets the same rule
            var clients = new ClientRepository(ctx);
            var member = await clients.GetByIdAsync(local.Id);
            (member.CurrencyId, member.UserIdModify) = (usd, user);
            await Assert.ThrowsAsync<InvalidOperationException>(() => clients.UpdateAsync(member));

            var inUse = await Assert.ThrowsAsync<InvalidOperationException>(() => groups.DeleteAsync(group.Id));
            // The message gives the member count, 2 here.
            Assert.Contains("has 2 client(s)", inUse.Message);
            Assert.True(await groups.RemoveClientsAsync(group.Id, new List<int> { local.Id, local2.Id }, user));
            // Delete succeeds only after both members are removed.
            Assert.True(await groups.DeleteAsync(group.Id));
        }
    }
}
