/*
 * Tests an employee repository through add, listing, search, duplicate rejection, update,
 * deactivation and delete. The checks focus on how EmployeeType and IsSalesMan relate. The sales
 * flag follows the stored type on both add and update, and any value passed in for it is
 * overridden.
 */
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Models;
using FiscalApp.Models.MasterModels;
using Xunit;

namespace FiscalApp.Tests.MasterData
{
    [Collection("tenant")]
    public class EmployeeTests
    {
        private readonly TenantFixture _t;
        public EmployeeTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task Salesmen_are_employees_of_the_sales_type_and_are_listed_and_searched_apart()
        {
            var ctx = _t.SignIn();
            int user = _t.Login.TenantAppUserId;
            var employees = new EmployeeRepository(ctx);
            // Only the sales type is given here, yet the employee is later read back as a
            // salesman.
            Assert.True(await employees.AddAsync(new Employee { Code = "S-01", Name = "Rashid Salem", Email = "rashid@gulftrading.test", EmployeeType = EmployeeType.Sales, IsActive = true, UserIdAdd = user }));
            // Type 99 is not a defined EmployeeType. It is stored as Employee with IsSalesMan
            // cleared, even though true is passed, as the assertion below shows.
            Assert.True(await employees.AddAsync(new Employee { Code = "E-01", Name = "Rashid Storekeeper", EmployeeType = (EmployeeType)99, IsSalesMan = true, IsActive = true, UserIdAdd = user }));
            // The list is filtered by name prefix because the shared tenant may hold employees
            // from other tests.
            var all = (await employees.GetAllAsync()).Where(e => e.Name.StartsWith("Rashid")).ToList();
            var salesman = all.Single(e => e.Code == "S-01");
            var keeper = all.Single(e => e.Code == "E-01");
            Assert.Equal((EmployeeType.Employee, false), (keeper.EmployeeType, keeper.IsSalesMan));   // an unknown type is a plain employee
            Assert.True(salesman.IsSalesMan);

            Assert.Contains(await employees.GetActiveSalesMenAsync(), e => e.Id == salesman.Id);
            Assert.DoesNotContain(await employees.GetActiveSalesMenAsync(), e => e.Id == keeper.Id);
            // With true as the second argument, only salesmen are returned; with false, both
            // employees match.
            Assert.Equal(salesman.Id, Assert.Single(await employees.SearchAsync("Rashid", true, 10)).Id);
            Assert.Equal(2, (await employees.SearchAsync("Rashid", false, 10)).Count());

            // This employee reuses the first employee's email, and AddAsync must throw
            // InvalidOperationException.
            await Assert.ThrowsAsync<InvalidOperationException>(() => employees.AddAsync(new Employee
            {
                Name = "Another Rashid", Email = "rashid@gulftrading.test", EmployeeType = EmployeeType.General, IsActive = true, UserIdAdd = user
            }));

            // Changing the type away from Sales removes the employee from the active salesmen, so
            // the flag follows the type on update as well.
            salesman.EmployeeType = EmployeeType.General;
            salesman.UserIdModify = user;
            Assert.True(await employees.UpdateAsync(salesman));
            Assert.DoesNotContain(await employees.GetActiveSalesMenAsync(), e => e.Id == salesman.Id);
            Assert.True(await employees.ToggleStatusAsync(keeper.Id, false));
            Assert.DoesNotContain(await employees.GetActiveAsync(), e => e.Id == keeper.Id);
            Assert.True(await employees.DeleteAsync(keeper.Id));
            // After a delete, GetByIdAsync returns null rather than throwing.
            Assert.Null(await employees.GetByIdAsync(keeper.Id));
        }
    }
}
