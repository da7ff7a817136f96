/*
 * Posts an expense with input VAT. It checks the voucher prefix, the total and the journal, then
 * cancels the expense and checks that every account nets to zero and the status is Cancelled. A
 * second test gives a tax amount without choosing a tax. It shows that the whole total then goes
 * to the expense account.
 */
using FiscalApp.Lib.Repositories.FinancialRepo;
using FiscalApp.Models;
using FiscalApp.Models.TransModels.FinancialModels;
using FiscalApp.Tests.Stock;
using Xunit;

namespace FiscalApp.Tests.Finance
{
    [Collection("tenant")]
    public class ExpenseTests
    {
        private readonly TenantFixture _t;
        public ExpenseTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task An_expense_debits_its_account_and_input_vat_against_the_paying_account_and_its_cancel_reverses_it()
        {
            var ctx = _t.SignIn();
            var expenses = new ExpenseRepository(ctx);
            var expense = new Expense
            {
                VchDateTime = DateTime.Today, BranchId = 1, ExpenseAccId = FinanceSetup.Rent, PaidAccId = StockSetup.Cash, Amount = 400,
                TaxId = StockSetup.Vat5, TaxAmount = 20, CurrencyId = 5, ExchangeRate = 1, Status = ExpenseStatus.Posted,
                RefNumber = "RENT-05", Narration = "Shop rent", UserIdAdd = _t.Login.TenantAppUserId
            };

            Assert.True(await expenses.AddAsync(expense));

            Assert.StartsWith("MPMT-", expense.FullVchNo);
            // The total is the amount plus the tax: 400 + 20 = 420.
            Assert.Equal(420m, (await expenses.GetByIdAsync(expense.Id))!.TotalAmount);
            var je = await FinanceSetup.JournalAsync(ctx, "Expense", expense.Id);
            // Worked: rent is debited 400 and input VAT 20, and cash is credited the full 420.
            Assert.Equal((400m, 20m, -420m), (je[FinanceSetup.Rent], je[FinanceSetup.InputVat], je[StockSetup.Cash]));

            // The cancel takes the expense id, a reason and the cancelling user.
            Assert.True(await expenses.CancelAsync(expense.Id, "Entered twice", _t.Login.TenantAppUserId));
            // After the cancel, each account the expense's journal touched nets to zero.
            Assert.All(await FinanceSetup.JournalAsync(ctx, "Expense", expense.Id), r => Assert.Equal(0m, r.Value));
            Assert.Equal(ExpenseStatus.Cancelled, (await expenses.GetByIdAsync(expense.Id))!.Status);
        }

        [Fact]
        public async Task An_expense_with_a_tax_amount_but_no_tax_chosen_debits_it_all_to_its_account()
        {
            var ctx = _t.SignIn();
            // TaxAmount is set but TaxId is left null.
            var expense = new Expense
            {
                VchDateTime = DateTime.Today, BranchId = 1, ExpenseAccId = FinanceSetup.Rent, PaidAccId = StockSetup.Cash, Amount = 400,
                TaxAmount = 20, CurrencyId = 5, ExchangeRate = 1, Status = ExpenseStatus.Posted, Narration = "Rent, tax not chosen",
                UserIdAdd = _t.Login.TenantAppUserId
            };

            Assert.True(await new ExpenseRepository(ctx).AddAsync(expense));

            var je = await FinanceSetup.JournalAsync(ctx, "Expense", expense.Id);
            // With no tax chosen, the 20 is not split out to input VAT. Rent takes the whole 420
            // against the 420 credit to cash.
            Assert.Equal((420m, -420m), (je[FinanceSetup.Rent], je[StockSetup.Cash]));
        }
    }
}
