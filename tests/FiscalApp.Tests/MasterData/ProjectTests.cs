/*
 * Runs one project for a client made by ClientTests.NewClientAsync through add, lookup, search by
 * contact person, rename, deactivation and delete on the shared tenant company. It then expects a
 * project whose end date falls before its start date to be refused.
 */
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Models.MasterModels;
using Xunit;

namespace FiscalApp.Tests.MasterData
{
    [Collection("tenant")]
    public class ProjectTests
    {
        private readonly TenantFixture _t;
        public ProjectTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task A_project_for_a_client_is_added_searched_edited_closed_and_deleted()
        {
            var ctx = _t.SignIn();
            int user = _t.Login.TenantAppUserId;
            var client = await ClientTests.NewClientAsync(ctx, 'C', "Creek Developers");
            var projects = new ProjectRepository(ctx);
            Assert.True(await projects.AddAsync(new Project
            {
                Code = "PRJ-101", Name = " Creek Tower fit-out ", ClientId = client.Id, ContactPerson = "Omar", ContactNumber = "+971 50 111 2222",
                StartDate = DateTime.Today, EndDate = DateTime.Today.AddMonths(6), IsActive = true, UserIdAdd = user
            }));
            // The project is found by the trimmed name, so AddAsync is expected to trim it.
            var project = (await projects.GetAllAsync()).Single(p => p.Name == "Creek Tower fit-out");
            Assert.Equal(client.Id, (await projects.GetByIdAsync(project.Id))!.ClientId);
            Assert.Equal(project.Id, Assert.Single(await projects.SearchAsync("Omar", 10)).Id);

            project.Name = "Creek Tower fit-out, phase 1";
            project.UserIdModify = user;
            Assert.True(await projects.UpdateAsync(project));
            Assert.True(await projects.ToggleStatusAsync(project.Id, false));
            Assert.DoesNotContain(await projects.GetActiveAsync(), p => p.Id == project.Id);
            // Once inactive, the project no longer turns up in SearchAsync, though GetByIdAsync
            // still returns it with the new name.
            Assert.Empty(await projects.SearchAsync("Creek Tower", 10));
            Assert.Equal("Creek Tower fit-out, phase 1", (await projects.GetByIdAsync(project.Id))!.Name);
            Assert.True(await projects.DeleteAsync(project.Id));

            // This project ends the day before it starts, and AddAsync must throw
            // InvalidOperationException.
            await Assert.ThrowsAsync<InvalidOperationException>(() => projects.AddAsync(new Project
            {
                Name = "Backwards project", StartDate = DateTime.Today, EndDate = DateTime.Today.AddDays(-1), IsActive = true, UserIdAdd = user
            }));
        }
    }
}
