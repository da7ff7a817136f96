/*
 * Opens the provisioned company database directly and checks what setup seeded there. That covers
 * a chart of more than 50 accounts, voucher type 12 named Invoice, a preference receivable account
 * that exists in the chart, AED as the base currency, and one master owner whose role has more
 * than 20 create rights. It also expects exactly three triggers on the stock ledger table. A
 * second test reruns OptimizeFiscalDb on the live database and requires the account count to stay
 * the same.
 */
using Dapper;
using MySqlConnector;
using Xunit;

namespace FiscalApp.Tests.Tenancy
{
    [Collection("tenant")]
    public class ProvisioningTests
    {
        private readonly TenantFixture _t;
        public ProvisioningTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task A_provisioned_company_has_its_chart_voucher_types_currencies_owner_and_rights()
        {
            using var cn = new MySqlConnection(_t.Tenant.ConnectionString);
            Assert.True(await cn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM TblAccount") > 50);
            // Voucher type 12 is the VchTypeId that StockSetup.NewInvoice puts on its invoices.
            Assert.Equal("Invoice", await cn.ExecuteScalarAsync<string>("SELECT Name FROM TblVoucherType WHERE Id = 12"));
            // every preference account points at a real account of the chart
            var missing = await cn.ExecuteScalarAsync<int>(@"SELECT COUNT(*) FROM TblPreference p
                LEFT JOIN TblAccount a ON a.Id = p.AccIdReceivable WHERE p.Id = 1 AND a.Id IS NULL");
            Assert.Equal(0, missing);
            Assert.Equal("AED", await cn.ExecuteScalarAsync<string>(
                "SELECT c.Code FROM TblTenantCurrency t JOIN TblCurrency c ON c.Id = t.CurrencyId WHERE t.IsBaseCurrency = 1"));
            // The owner must exist exactly once and be flagged as master.
            Assert.Equal(1, await cn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM TblAppUser WHERE Email = @e AND IsMaster = 1", new { e = TenantFixture.OwnerEmail }));
            Assert.True(await cn.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM TblRoleRight r JOIN TblAppUser u ON u.RoleId = r.RoleId WHERE u.IsMaster = 1 AND r.CreateRight = 1") > 20);
            // The table name is given in lowercase as information_schema stores it, and the count
            // must be exactly three, so both a missing and a duplicated trigger fail.
            Assert.Equal(3, await cn.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM information_schema.TRIGGERS WHERE TRIGGER_SCHEMA = DATABASE() AND EVENT_OBJECT_TABLE = 'tblstockledger'"));
        }

        [Fact]
        public async Task Optimize_runs_again_on_a_live_tenant_without_losing_data()
        {
            using var cn = new MySqlConnection(_t.Tenant.ConnectionString);
            var accounts = await cn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM TblAccount");
            // The account count is taken before and after the rerun, so any rows dropped or added
            // by it show up.
            await _t.Master.OptimizeFiscalDb(_t.CompanyId);
            Assert.Equal(accounts, await cn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM TblAccount"));
        }
    }
}
