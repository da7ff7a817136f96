/*
 * Posts a balanced two-line journal voucher in the same way opening balances are brought in. It
 * reads the voucher's journal, netted per account, straight from TblJournalEntry and checks the
 * stored detail lines. It then cancels the voucher and checks that the journal nets to zero and
 * the status is Cancelled.
 */
using Dapper;
using FiscalApp.Lib.Repositories.FinancialRepo;
using FiscalApp.Models;
using FiscalApp.Models.TransModels.FinancialModels;
using FiscalApp.Tests.Stock;
using MySqlConnector;
using Xunit;

namespace FiscalApp.Tests.Finance
{
    [Collection("tenant")]
    public class JournalVoucherTests
    {
        private readonly TenantFixture _t;
        public JournalVoucherTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task A_posted_journal_voucher_posts_its_lines_and_its_cancel_reverses_them()
        {
            var ctx = _t.SignIn();
            var vouchers = new JournalVoucherRepository(ctx);
            // as the migration tool posts account opening balances: one voucher balanced against opening equity
            var jv = new JournalVoucherMaster
            {
                VchDateTime = DateTime.Today, BranchId = 1, CurrencyId = 5, ExchangeRate = 1, Status = JournalVoucherStatus.Posted,
                RefNumber = "OB-TEST", Narration = "Opening balances", UserIdAdd = _t.Login.TenantAppUserId,
                Details = new List<JournalVoucherDetail>
                {
                    new() { AccId = StockSetup.Cash, DrAmount = 2500, LineNo = 1 },
                    new() { AccId = StockSetup.OpeningEquity, CrAmount = 2500, LineNo = 2, Narration = "Balancing amount" }
                }
            };
            Assert.True(await vouchers.AddAsync(jv));
            Assert.StartsWith("JV-", jv.FullVchNo);

            using var cn = new MySqlConnection(ctx.ConnectionString);
            // Grouping by account and summing debit less credit gives debits as positive and
            // credits as negative. The same query is run again after the cancel.
            const string net = "SELECT AccId, SUM(DrAmount - CrAmount) FROM TblJournalEntry WHERE RefType = 'JournalVoucher' AND RefTrId = @Id GROUP BY AccId";
            var je = (await cn.QueryAsync<(int AccId, decimal Net)>(net, new { jv.Id })).ToDictionary(r => r.AccId, r => r.Net);
            // Worked: cash is debited 2500 and opening equity credited 2500.
            Assert.Equal((2500m, -2500m), (je[StockSetup.Cash], je[StockSetup.OpeningEquity]));
            // Both detail lines are stored and read back with the voucher.
            Assert.Equal(2, (await vouchers.GetByIdAsync(jv.Id)).Details.Count);

            Assert.True(await vouchers.CancelAsync(jv.Id, "Replaced by a new run", _t.Login.TenantAppUserId));
            // After the cancel, each account in the voucher's journal nets to zero.
            Assert.All(await cn.QueryAsync<(int AccId, decimal Net)>(net, new { jv.Id }), r => Assert.Equal(0m, r.Net));
            Assert.Equal(JournalVoucherStatus.Cancelled, (await vouchers.GetByIdAsync(jv.Id)).Status);
        }
    }
}
