using Dapper;
using FiscalApp.Lib.Repositories.CustomerRepo;
using FiscalApp.Lib.Repositories.FinancialRepo;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Lib.Repositories.VendorRepo;
using FiscalApp.Models;
using FiscalApp.Models.CustomerModels;
using FiscalApp.Models.TransModels.FinancialModels;
using FiscalApp.Models.VendorModels;
using FiscalApp.Tests.Stock;
using MySqlConnector;
using Xunit;

namespace FiscalApp.Tests.Finance
{
    // Accounts of the seeded UAE chart the finance and report tests post to, the journal of one document,
    // documents posted through the library on a given date, and customers/vendors with an opening balance
    // for receipts and post-dated cheques to settle.
    public static class FinanceSetup
    {
        /// <summary>
        /// Ids of the seeded chart; they must match the seed, since the tests index journals by
        /// them.
        /// </summary>
        public const int PettyCash = 22, Bank = 23, UndepositedFunds = 24, PdcReceivable = 26, Payable = 48, PdcPayable = 54,
            InputVat = 58, ShareCapital = 61, OwnerCurrent = 65, Rent = 89, OfficeSupplies = 93;

        // Net debit per account of one document's journal.
        public static async Task<Dictionary<int, decimal>> JournalAsync(TenantContext ctx, string refType, long id)
        {
            // Net is debit minus credit per account, so a posting and its reversal sum to 0. An
            // account with no rows has no key, and indexing it throws KeyNotFoundException.
            using var cn = new MySqlConnection(ctx.ConnectionString);
            return (await cn.QueryAsync<(int AccId, decimal Net)>(
                "SELECT AccId, SUM(DrAmount - CrAmount) FROM TblJournalEntry WHERE RefType = @refType AND RefTrId = @id GROUP BY AccId", new { refType, id }))
                .ToDictionary(r => r.AccId, r => r.Net);
        }

        // A new customer who owes the amount as an opening balance.
        public static async Task<(int CustomerId, int OpeningBalanceId)> CustomerOwingAsync(TenantContext ctx, decimal amount)
        {
            // The Guid suffix keeps names distinct on the shared tenant.
            var customerId = await StockSetup.NewClientAsync(ctx, 'C', "Finance customer " + Guid.NewGuid().ToString("N")[..6]);
            var result = await new CustomerOpeningBalanceRepository(ctx).UpsertFromImportAsync(new CustomerOpeningBalanceMaster
            {
                VchDateTime = DateTime.Today, BranchId = 1, CustomerId = customerId, CurrencyId = 5, ExchangeRate = 1,
                Amount = amount, Note = "Owed", UserIdAdd = ctx.AuthenticatedUserId!.Value
            });
            // Assumes the import returned an id; a null Id throws here.
            return (customerId, (int)result.Id!.Value);
        }

        // A new vendor who is owed the amount as an opening balance.
        public static async Task<(int VendorId, int OpeningBalanceId)> VendorOwedAsync(TenantContext ctx, decimal amount)
        {
            var vendorId = await StockSetup.NewClientAsync(ctx, 'V', "Finance vendor " + Guid.NewGuid().ToString("N")[..6]);
            var result = await new VendorOpeningBalanceRepository(ctx).UpsertFromImportAsync(new VendorOpeningBalanceMaster
            {
                VchDateTime = DateTime.Today, BranchId = 1, VendorId = vendorId, CurrencyId = 5, ExchangeRate = 1,
                Amount = amount, Note = "Owed", UserIdAdd = ctx.AuthenticatedUserId!.Value
            });
            return (vendorId, (int)result.Id!.Value);
        }

        // A posted journal voucher of one debit and one credit line.
        public static async Task<JournalVoucherMaster> JournalVoucherAsync(TenantContext ctx, DateTime date, int drAccId, int crAccId, decimal amount)
        {
            // One debit and one credit of the same amount, so the voucher balances.
            var jv = new JournalVoucherMaster
            {
                VchDateTime = date, BranchId = 1, CurrencyId = 5, ExchangeRate = 1, Status = JournalVoucherStatus.Posted, Narration = "Finance tests",
                UserIdAdd = ctx.AuthenticatedUserId!.Value,
                Details = new List<JournalVoucherDetail> { new() { AccId = drAccId, DrAmount = amount, LineNo = 1 }, new() { AccId = crAccId, CrAmount = amount, LineNo = 2 } }
            };
            Assert.True(await new JournalVoucherRepository(ctx).AddAsync(jv));
            return jv;
        }

        // A posted expense paid from the given account, with input VAT at 5% when taxAmount is given.
        public static async Task<Expense> ExpenseAsync(TenantContext ctx, DateTime date, int expenseAccId, int paidAccId, decimal amount, decimal taxAmount = 0)
        {
            // TaxId is set only when taxAmount > 0. ExpenseTests shows a tax amount with no TaxId
            // is debited to the expense account, not to input VAT.
            var expense = new Expense
            {
                VchDateTime = date, BranchId = 1, ExpenseAccId = expenseAccId, PaidAccId = paidAccId, Amount = amount,
                TaxId = taxAmount > 0 ? StockSetup.Vat5 : null, TaxAmount = taxAmount, CurrencyId = 5, ExchangeRate = 1,
                Status = ExpenseStatus.Posted, UserIdAdd = ctx.AuthenticatedUserId!.Value
            };
            Assert.True(await new ExpenseRepository(ctx).AddAsync(expense));
            return expense;
        }

        /// <summary>
        /// A posted fund transfer; FundTransferTests shows both accounts must be cash or bank
        /// accounts.
        /// </summary>
        public static async Task<FundTransferMaster> TransferAsync(TenantContext ctx, DateTime date, int fromAccId, int toAccId, decimal amount)
        {
            var transfer = new FundTransferMaster
            {
                VchDateTime = date, BranchId = 1, FromAccId = fromAccId, ToAccId = toAccId, Amount = amount, UserIdAdd = ctx.AuthenticatedUserId!.Value
            };
            Assert.True(await new FundTransferRepository(ctx).AddAsync(transfer));
            return transfer;
        }

        /// <summary>
        /// Opens its own connection per call and runs the SQL as given, returning the first column
        /// of the first row.
        /// </summary>
        public static async Task<T> ScalarAsync<T>(TenantContext ctx, string sql, object? param = null)
        {
            using var cn = new MySqlConnection(ctx.ConnectionString);
            return await cn.ExecuteScalarAsync<T>(sql, param);
        }
    }
}
