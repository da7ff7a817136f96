using FiscalApp.Lib.Repositories.AccountRepo;
using FiscalApp.Lib.Repositories.FinancialRepo;
using FiscalApp.Models;
using FiscalApp.Models.TransModels.FinancialModels;
using FiscalApp.Models.UiModels;
using FiscalApp.Tests.Stock;
using Xunit;
using Xunit.Abstractions;

namespace FiscalApp.Tests.Finance
{
    [Collection("tenant")]
    public class ZzScratchJobsF
    {
        private readonly TenantFixture _t;
        private readonly ITestOutputHelper _o;
        public ZzScratchJobsF(TenantFixture t, ITestOutputHelper o) { _t = t; _o = o; }

        private async Task Try(string name, Func<Task<object?>> f)
        {
            try { var r = await f(); _o.WriteLine($"OK   {name}: {(r is System.Collections.IEnumerable e && r is not string ? e.Cast<object>().Count() + " rows" : r)}"); }
            catch (Exception ex) { _o.WriteLine($"FAIL {name}: {ex.GetBaseException().GetType().Name}: {ex.GetBaseException().Message}"); }
        }

        [Fact]
        public async Task Sweep()
        {
            var ctx = _t.SignIn();
            var u = _t.Login.TenantAppUserId;
            var f = new TransactionListFilter { FromDate = DateTime.Today.AddYears(-20), ToDate = DateTime.Today.AddDays(1), Limit = 50 };
            var br = new List<int> { 1 };
            var ex = new ExpenseRepository(ctx);
            var e1 = await FinanceSetup.ExpenseAsync(ctx, DateTime.Today, FinanceSetup.Rent, StockSetup.Cash, 10);
            await Try("Expense.GetAll", async () => await ex.GetAllAsync());
            await Try("Expense.GetFiltered", async () => await ex.GetFiltered(f, br));
            await Try("Expense.Update", async () => { var m = await ex.GetByIdAsync(e1.Id); m!.Amount = 12; m.UserIdModify = u; return await ex.UpdateAsync(m); });
            await Try("Expense.AddBatch", async () => await ex.AddBatchAsync(new List<Expense> {
                new() { VchDateTime = DateTime.Today, BranchId = 1, ExpenseAccId = FinanceSetup.Rent, PaidAccId = StockSetup.Cash, Amount = 5, CurrencyId = 5, ExchangeRate = 1, Status = ExpenseStatus.Posted, UserIdAdd = u },
                new() { VchDateTime = DateTime.Today, BranchId = 1, ExpenseAccId = FinanceSetup.Rent, PaidAccId = StockSetup.Cash, Amount = 6, CurrencyId = 5, ExchangeRate = 1, Status = ExpenseStatus.Posted, UserIdAdd = u, AttachmentData = "abc", AttachmentFileName = "r.txt", AttachmentFileType = "text/plain" } }));
            var ft = new FundTransferRepository(ctx);
            var t1 = await FinanceSetup.TransferAsync(ctx, DateTime.Today, FinanceSetup.Bank, FinanceSetup.PettyCash, 10);
            await Try("FT.GetAll", async () => await ft.GetAllAsync());
            await Try("FT.GetFiltered", async () => await ft.GetFiltered(f, br));
            await Try("FT.GetById", async () => (await ft.GetByIdAsync(t1.Id))?.FromAccName);
            await Try("FT.Cancel", async () => await ft.CancelAsync(t1.Id, "x", u));
            var bd = new BankDepositRepository(ctx);
            await Try("BD.GetAll", async () => await bd.GetAllAsync());
            await Try("BD.GetFiltered", async () => await bd.GetFiltered(f, br));
            await Try("BD.Undeposited", async () => await bd.GetUndepositedPaymentsAsync(5, null));
            var units = new FiscalApp.Lib.Repositories.MasterRep.UnitRepository(ctx);
            var pays = new FiscalApp.Lib.Repositories.TransactionRep.CustomerPaymentRepository(ctx, new FiscalApp.Lib.Repositories.MasterRep.ItemRepository(ctx, units), units);
            var ids = new List<int>();
            for (int i = 0; i < 2; i++)
            {
                var (cc, cob) = await FinanceSetup.CustomerOwingAsync(ctx, 100);
                var rc = new FiscalApp.Models.TransModels.SalesModels.CustomerPaymentMaster { VchDateTime = DateTime.Today, BranchId = 1, CustomerId = cc, PayModeId = 1, DepositAccId = FinanceSetup.UndepositedFunds, CurrencyId = 5, ExchangeRate = 1, AmountReceived = 100, Status = CustomerPaymentStatus.Confirmed, UserIdAdd = u, Allocations = new() { new() { OpeningBalanceId = cob, PayAmount = 100 } } };
                await pays.AddAsync(rc); ids.Add(rc.Id);
            }
            var d1 = new BankDepositMaster { VchTypeId = 17, VchDateTime = DateTime.Today, BranchId = 1, ToBankAccId = FinanceSetup.Bank, Status = BankDepositStatus.Draft, UserIdAdd = u, Details = new() { new() { CustomerPaymentId = ids[0], Amount = 100 } } };
            await Try("BD.AddDraft", async () => await bd.AddAsync(d1));
            await Try("BD.Undeposited excl", async () => await bd.GetUndepositedPaymentsAsync(5, d1.Id));
            await Try("BD.UpdatePost", async () => { d1.Status = BankDepositStatus.Posted; d1.UserIdModify = u; return await bd.UpdateAsync(d1); });
            await Try("BD.GetById", async () => (await bd.GetByIdAsync(d1.Id))?.Details[0].CustomerPaymentFullVchNo);
            await Try("BD.Cancel", async () => await bd.CancelAsync(d1.Id, "x", u));
            var d2 = new BankDepositMaster { VchTypeId = 17, VchDateTime = DateTime.Today, BranchId = 1, ToBankAccId = FinanceSetup.Bank, Status = BankDepositStatus.Draft, UserIdAdd = u, Details = new() { new() { CustomerPaymentId = ids[1], Amount = 100 } } };
            await bd.AddAsync(d2);
            await Try("BD.Delete", async () => await bd.DeleteAsync(d2.Id, u));
            var br2 = new BankReconciliationRepository(ctx);
            await Try("BR.GetAll", async () => await br2.GetAllAsync());
            await Try("BR.Start", async () => (await br2.StartOrResumeAsync(FinanceSetup.PettyCash, 1, DateTime.Today, 10, u))?.FullVchNo);
            await Try("BR.Resume", async () => (await br2.StartOrResumeAsync(FinanceSetup.PettyCash, 1, DateTime.Today, 10, u))?.Id);
            var pr = new PDCReceiptRepository(ctx);
            await Try("PR.GetAll", async () => await pr.GetAllAsync());
            await Try("PR.GetFiltered", async () => await pr.GetFiltered(f, br));
            var (c, ob) = await FinanceSetup.CustomerOwingAsync(ctx, 100);
            var rcp = new PDCReceiptMaster { VchDateTime = DateTime.Today, BranchId = 1, CustomerId = c, CurrencyId = 5, ExchangeRate = 1, ChequeNumber = "1", ChequeDate = DateTime.Today, Amount = 100, UserIdAdd = u, Allocations = new() { new() { OpeningBalanceId = ob, PayAmount = 100 } } };
            await pr.AddAsync(rcp);
            await Try("PR.GetById", async () => (await pr.GetByIdAsync(rcp.Id))?.Allocations.Count);
            await Try("PR.Update", async () => { rcp.Amount = 90; rcp.Allocations[0].PayAmount = 90; rcp.UserIdModify = u; return await pr.UpdateAsync(rcp); });
            await Try("PR.Cancel", async () => await pr.CancelAsync(rcp.Id, "x", u));
            var pp = new PDCPaymentRepository(ctx);
            await Try("PP.GetAll", async () => await pp.GetAllAsync());
            await Try("PP.GetFiltered", async () => await pp.GetFiltered(f, br));
            var (v, vob) = await FinanceSetup.VendorOwedAsync(ctx, 100);
            var pay = new PDCPaymentMaster { VchDateTime = DateTime.Today, BranchId = 1, VendorId = v, CurrencyId = 5, ExchangeRate = 1, ChequeNumber = "1", ChequeDate = DateTime.Today, Amount = 100, UserIdAdd = u, Allocations = new() { new() { OpeningBalanceId = vob, PayAmount = 100 } } };
            await pp.AddAsync(pay);
            await Try("PP.GetById", async () => (await pp.GetByIdAsync(pay.Id))?.Allocations.Count);
            await Try("PP.Update", async () => { pay.Amount = 90; pay.Allocations[0].PayAmount = 90; pay.UserIdModify = u; return await pp.UpdateAsync(pay); });
            await Try("PP.Cancel", async () => await pp.CancelAsync(pay.Id, "x", u));
            var acc = new AccountRepository(ctx);
            await Try("Acc.Ledger group", async () => (await acc.GetAccountLedgerAsync(1, DateTime.Today.AddDays(-5), DateTime.Today))?.Lines.Count);
            await Try("Acc.CurrentBalance group", async () => await acc.GetCurrentBalanceAsync(1));
            await Try("Acc.DrCr", async () => await acc.GetDrCrBalancesAsync(new[] { 21, 23 }));
            await Try("FT.Balance asOf", async () => await ft.GetAccountBalanceAsync(21, DateTime.Today));
        }
    }
}
