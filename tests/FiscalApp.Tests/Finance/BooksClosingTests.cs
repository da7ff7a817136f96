/*
 * Sets a books closing date, then opens, lists and closes a temporary unlock, checking the info,
 * status and history views after each step. The second test shows that an expense dated on or
 * before the closing date is refused, while one dated after it posts. It also shows that the
 * signed-in user can post into the closed period while holding an open unlock that covers the
 * date. Once that unlock is closed, cancelling the late expense is refused by the same check.
 */
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.FinancialRepo;
using FiscalApp.Models;
using FiscalApp.Models.CommonModels;
using FiscalApp.Models.TransModels.FinancialModels;
using FiscalApp.Tests.Stock;
using Xunit;

namespace FiscalApp.Tests.Finance
{
    // Closing the books changes what every posting may do, so these tests have a company of their own.
    public class BooksClosingTests : IClassFixture<TenantFixture>
    {
        private readonly TenantFixture _t;
        public BooksClosingTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task Books_are_closed_up_to_a_date_and_a_temporary_unlock_is_opened_listed_and_closed()
        {
            var ctx = _t.SignIn();
            var user = _t.Login.TenantAppUserId;
            var books = new BooksClosingRepository(ctx);
            var closedUpTo = DateTime.Today.AddDays(-30);

            Assert.True(await books.SetClosingDateAsync(new SetBooksClosingRequest { ClosedUpTo = closedUpTo, Reason = "Month closed", UserId = user }));
            // The unlock runs from 3 days before the closing date to 5 days after it, for 2 hours,
            // and is granted to the signed-in user.
            var unlockId = await books.OpenUnlockAsync(new OpenBooksUnlockRequest
            {
                FromDate = closedUpTo.AddDays(-3), ToDate = closedUpTo.AddDays(5), Hours = 2, ForUserId = user, Reason = "Late supplier bill", UserId = user
            });

            var info = await books.GetInfoAsync();
            Assert.Equal(closedUpTo, info.ClosedUpTo);
            // The listed unlocked range ends at the closing date, not 5 days after it. Worked:
            // −3..+5 is listed as −3..closedUpTo.
            Assert.Contains(info.Unlocked, u => u.FromDate == closedUpTo.AddDays(-3) && u.ToDate == closedUpTo);
            var status = await books.GetStatusAsync();
            // Status lists unlocks with an open flag and a history of closing actions.
            Assert.True(status.Unlocks.Single(u => u.Id == unlockId).IsOpen);
            // Setting the date leaves a SetDate history entry carrying the new date.
            Assert.Contains(status.History, h => h.Action == BooksClosingAction.SetDate && h.NewDate == closedUpTo);

            Assert.True(await books.CloseUnlockAsync(unlockId, new CloseBooksUnlockRequest { Reason = "Bill posted", UserId = user }));
            // Closing the unlock clears its open flag and adds a CloseUnlock history entry tied to
            // the unlock's id.
            Assert.False((await books.GetStatusAsync()).Unlocks.Single(u => u.Id == unlockId).IsOpen);
            Assert.Contains((await books.GetStatusAsync()).History, h => h.Action == BooksClosingAction.CloseUnlock && h.UnlockId == unlockId);
        }

        [Fact]
        public async Task Posting_into_a_closed_period_is_refused_but_allowed_for_the_user_inside_a_temporary_unlock()
        {
            var ctx = _t.SignIn();
            var user = _t.Login.TenantAppUserId;
            var books = new BooksClosingRepository(ctx);
            var expenses = new ExpenseRepository(ctx);
            var closedUpTo = DateTime.Today.AddDays(-10);
            // Every expense built here is 80 from office supplies paid by cash; only the voucher
            // date differs.
            Expense Dated(DateTime date) => new()
            {
                VchDateTime = date, BranchId = 1, ExpenseAccId = FinanceSetup.OfficeSupplies, PaidAccId = StockSetup.Cash, Amount = 80,
                CurrencyId = 5, ExchangeRate = 1, Status = ExpenseStatus.Posted, UserIdAdd = user
            };
            Assert.True(await books.SetClosingDateAsync(new SetBooksClosingRequest { ClosedUpTo = closedUpTo, Reason = "Period closed", UserId = user }));

            // Two days before the closing date falls in the closed period, so the add throws.
            var refused = await Assert.ThrowsAsync<Exception>(() => expenses.AddAsync(Dated(closedUpTo.AddDays(-2))));
            Assert.Contains("Books are closed", refused.Message);
            // One day after the closing date lies outside the closed period and posts.
            Assert.True(await expenses.AddAsync(Dated(closedUpTo.AddDays(1))));

            // This unlock covers from 5 days before the closing date up to it, for one hour, and
            // lets the same date that was refused above post.
            var unlockId = await books.OpenUnlockAsync(new OpenBooksUnlockRequest
            {
                FromDate = closedUpTo.AddDays(-5), ToDate = closedUpTo, Hours = 1, ForUserId = user, Reason = "Missed receipt", UserId = user
            });
            var late = Dated(closedUpTo.AddDays(-2));
            Assert.True(await expenses.AddAsync(late));
            Assert.True(await books.CloseUnlockAsync(unlockId, new CloseBooksUnlockRequest { Reason = "Done", UserId = user }));

            // With the unlock closed, cancelling the late expense is refused like a new posting,
            // because its date is in the closed period.
            refused = await Assert.ThrowsAsync<Exception>(() => expenses.CancelAsync(late.Id, "Wrong month", user));
            Assert.Contains("Books are closed", refused.Message);
        }
    }
}
