/*
 * Stores expense vouchers and their double-entry bookkeeping, all through Dapper and the
 * connection, voucher numbering, rights checks and journal helpers of the base class. Reads come
 * from three queries: a full list, a branch-scoped filtered list and a single multi-mapped record.
 * Add, batch add, update and cancel each check the user's right first. Each then opens one
 * transaction, so that the header row, an optional attachment, and the journal rows written by
 * PostAccountingAsync commit or roll back together. Journal rows exist only for Posted vouchers
 * and are rebuilt from scratch on every update.
 */
using System.Data;

using Dapper;

using FiscalApp.Models;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.TransModels.FinancialModels;
using FiscalApp.Models.UiModels;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Lib.Repositories.TransactionRep;

namespace FiscalApp.Lib.Repositories.FinancialRepo;

/// <summary>Expense voucher — header save + double-entry posting, with attachments. Spec §10.</summary>
public class ExpenseRepository
    : TransactionRepoBase, IExpenseRepository
{
    /// <summary>
    /// The tenant context goes only to the base class; this class keeps no state of its own beyond
    /// the shared SqlQuery text.
    /// </summary>
    public ExpenseRepository(ITenantContext tenantContext) : base(tenantContext) { }




    /// <summary>
    /// Returns every expense with no branch or date limit, newest voucher date first. Because the
    /// account, currency and branch joins are INNER, an expense whose referenced row is missing
    /// drops out of the list.
    /// </summary>
    public async Task<IEnumerable<Expense>> GetAllAsync()
    {
        SqlQuery = @"
SELECT e.*,
       ea.`AccNumber` AS ExpenseAccNumber, ea.`AccName` AS ExpenseAccName,
       pa.`AccNumber` AS PaidAccNumber, pa.`AccName` AS PaidAccName,
       v.`ClientName` AS VendorName, t.`Name` AS TaxName, cur.`Code` AS CurrencyCode,
       b.`Name` AS BranchName, c.`ClientName` AS ClientName, p.`Name` AS ProjectName
FROM `TblExpense` e
INNER JOIN `TblAccount` ea ON e.`ExpenseAccId` = ea.`Id`
INNER JOIN `TblAccount` pa ON e.`PaidAccId` = pa.`Id`
LEFT JOIN `TblClient` v ON e.`VendorId` = v.`Id`
LEFT JOIN `TblTaxTemplate` t ON e.`TaxId` = t.`Id`
INNER JOIN `TblCurrency` cur ON e.`CurrencyId` = cur.`Id`
INNER JOIN `TblBranch` b ON e.`BranchId` = b.`Id`
LEFT JOIN `TblClient` c ON e.`ClientId` = c.`Id`
LEFT JOIN `TblProject` p ON e.`ProjectId` = p.`Id`
ORDER BY e.`VchDateTime` DESC;";

        return await GetDataListAsync<Expense>(SqlQuery, null);
    }

    #region Grid Filtered Data
    /// <summary>
    /// Narrows the requested branches to those the caller may see; with no branches requested it
    /// uses all accessible ones. Requesting only inaccessible branches leaves an empty set, which
    /// returns an empty result without touching the database.
    /// </summary>
    public async Task<IEnumerable<Expense>> GetFiltered(TransactionListFilter filter, List<int> accessibleBranchIds)
    {
        var branchIds = (filter.BranchIds != null && filter.BranchIds.Any())
            ? filter.BranchIds.Intersect(accessibleBranchIds).ToList()
            : accessibleBranchIds;
        if (!branchIds.Any()) return Enumerable.Empty<Expense>();

        // Each optional filter is written as "@X IS NULL OR ...", so a null filter value switches
        // that condition off, and Dapper expands the BranchIds list for the IN clause. The search
        // text is matched as a substring against the voucher number, the vendor name and the
        // expense account name. Results are ordered by VchNo, not by date as in GetAllAsync.
        SqlQuery = @"
SELECT e.*,
       ea.`AccNumber` AS ExpenseAccNumber, ea.`AccName` AS ExpenseAccName,
       pa.`AccNumber` AS PaidAccNumber, pa.`AccName` AS PaidAccName,
       v.`ClientName` AS VendorName, t.`Name` AS TaxName, cur.`Code` AS CurrencyCode,
       b.`Name` AS BranchName, c.`ClientName` AS ClientName, p.`Name` AS ProjectName
FROM `TblExpense` e
INNER JOIN `TblAccount` ea ON e.`ExpenseAccId` = ea.`Id`
INNER JOIN `TblAccount` pa ON e.`PaidAccId` = pa.`Id`
LEFT JOIN `TblClient` v ON e.`VendorId` = v.`Id`
LEFT JOIN `TblTaxTemplate` t ON e.`TaxId` = t.`Id`
INNER JOIN `TblCurrency` cur ON e.`CurrencyId` = cur.`Id`
INNER JOIN `TblBranch` b ON e.`BranchId` = b.`Id`
LEFT JOIN `TblClient` c ON e.`ClientId` = c.`Id`
LEFT JOIN `TblProject` p ON e.`ProjectId` = p.`Id`
WHERE e.`BranchId` IN @BranchIds
  AND (@FromDate IS NULL OR e.`VchDateTime` >= @FromDate)
  AND (@ToDate IS NULL OR e.`VchDateTime` <= @ToDate)
  AND (@Status IS NULL OR e.`Status` = @Status)
  AND (@SearchText IS NULL OR e.`FullVchNo` LIKE CONCAT('%', @SearchText, '%')
       OR v.`ClientName` LIKE CONCAT('%', @SearchText, '%')
       OR ea.`AccName` LIKE CONCAT('%', @SearchText, '%'))
ORDER BY e.`VchNo` DESC";

        // LIMIT is appended only when a limit is given, so a null Limit returns every matching
        // row.
        if (filter.Limit.HasValue)
        {
            SqlQuery += " LIMIT @Limit;";
        }
        else
        {
            SqlQuery += ";";
        }

        var param = new
        {
            BranchIds = branchIds,
            filter.FromDate,
            filter.ToDate,
            filter.Status,
            filter.SearchText,
            filter.Limit
        };

        return await GetDataListAsync<Expense>(SqlQuery, param);
    }
    #endregion

    #region Get By Id
    /// <summary>
    /// Loads one expense with its related rows as objects. It returns null when no row has this id.
    /// </summary>
    public async Task<Expense?> GetByIdAsync(int id)
    {
        // The SELECT order defines six objects: the expense with its flat name columns, the
        // expense account, the paid account, the vendor, the client, then the tax template. Each
        // later object begins at an Id column, which is what the five "Id" entries in splitOn cut
        // on. All joins are LEFT, so a missing related row still returns the expense.
        var sql = @"
SELECT
    e.Id, e.VchTypeId, e.VchNo, e.FullVchNo, e.VchDateTime,
    e.BranchId, e.ExpenseAccId, e.PaidAccId, e.VendorId,
    e.Amount, e.TaxId, e.TaxAmount, e.TotalAmount, e.CurrencyId, e.ExchangeRate,
    e.Status, e.CancelReason, e.IsBillable, e.ClientId, e.ProjectId,
    e.RefNumber, e.Narration, e.ReceiptFileUrl,
    e.UserIdAdd, e.UserIdModify, e.CreatedAt, e.UpdatedAt,
    b.Name AS BranchName, cur.Code AS CurrencyCode, p.Name AS ProjectName,

    ea.Id, ea.AccNumber, ea.AccName,

    pa.Id, pa.AccNumber, pa.AccName,

    v.Id, v.ClientName, v.ClientCode,

    c.Id, c.ClientName, c.ClientCode,

    t.*
FROM TblExpense e
LEFT JOIN TblBranch b ON e.BranchId = b.Id
LEFT JOIN TblCurrency cur ON e.CurrencyId = cur.Id
LEFT JOIN TblProject p ON e.ProjectId = p.Id
LEFT JOIN TblAccount ea ON e.ExpenseAccId = ea.Id
LEFT JOIN TblAccount pa ON e.PaidAccId = pa.Id
LEFT JOIN TblClient v ON e.VendorId = v.Id
LEFT JOIN TblClient c ON e.ClientId = c.Id
LEFT JOIN TblTaxTemplate t ON e.TaxId = t.Id
WHERE e.Id = @Id;";

        try
        {
            using (var connection = DapperConnection())
            {
                // The type array must follow the same order as the column groups; the two Account
                // and two Client entries are told apart only by position.
                Type[] types = { typeof(Expense),
                  typeof(Account), typeof(Account),
                  typeof(Client), typeof(Client), typeof(TaxTemplate) };

                var result = await connection.QueryAsync<Expense>(
                sql,
                    types,
                    (objects) =>
                    {
                        var Expense = (Expense)objects[0];

                        var gdFromAcco = (Account)objects[1];
                        var cpyCrrAcco = (Account)objects[2];
                        // Index 4 is the client (alias c) and index 3 the vendor (alias v),
                        // matching the SELECT order even though the locals are read in a different
                        // order.
                        var cust = (Client)objects[4];
                        var vendor = (Client)objects[3];
                        var tax = (TaxTemplate)objects[5];


                        Expense.ExpenseAccount = gdFromAcco;
                        Expense.PaidAccount = cpyCrrAcco;
                        // An unmatched LEFT JOIN can yield a null object or one with Id 0, and
                        // both become null here. The name fields below then come out null through
                        // the ?. operator.
                        Expense.Vendor = (vendor?.Id > 0) ? vendor : null;
                        Expense.Client = (cust?.Id > 0) ? cust : null;
                        Expense.SelectedTax = (tax?.Id > 0) ? tax : null;

                        Expense.VendorName = Expense.Vendor?.ClientName;
                        Expense.ClientName = Expense.Client?.ClientName;
                        Expense.TaxName = Expense.SelectedTax?.Name;

                        Expense.ExpenseAccName = gdFromAcco?.AccName;
                        Expense.PaidAccName = cpyCrrAcco?.AccName;
                        return Expense;
                    },
                new { Id = id },
                splitOn: "Id,Id,Id,Id,Id"
                );

                return result.FirstOrDefault();
            }
        }
        catch (Exception ex)
        {
            // The rethrow keeps the original exception as InnerException and copies its message.
            throw new Exception(ex.Message, ex);
        }
    }
    #endregion

    public async Task<bool> AddAsync(Expense model)
    {
        // The right is checked before any connection or transaction is opened, so a refused user
        // causes no database writes.
        await EnsureCreateRightAsync(model.UserIdAdd, AppActivity.Expense, "expenses");
        using var cn = DapperConnection();
        if (cn.State == ConnectionState.Closed) cn.Open();
        using var tx = cn.BeginTransaction();
        try
        {
            var id = await InsertExpenseAsync(cn, tx, model);
            tx.Commit();
            // Success means the insert returned a positive generated id.
            return id > 0;
        }
        catch (Exception ex)
        {
            tx.Rollback();
            throw new Exception(ex.Message, ex);
        }
    }

    /// <summary>Smart Upload: one expense voucher per row, in a single transaction (all-or-nothing).</summary>
    public async Task<bool> AddBatchAsync(List<Expense> models)
    {
        if (models is null || !models.Any()) throw new InvalidOperationException("At least one expense line is required.");
        foreach(var userId in models.Select(m => m.UserIdAdd).Distinct())
            await EnsureCreateRightAsync(userId, AppActivity.Expense, "expenses");

        using var cn = DapperConnection();
        if (cn.State == ConnectionState.Closed) cn.Open();
        using var tx = cn.BeginTransaction();
        try
        {
            foreach (var model in models)
                await InsertExpenseAsync(cn, tx, model);

            tx.Commit();
            return true;
        }
        catch (Exception ex)
        {
            tx.Rollback();
            throw new Exception(ex.Message, ex);
        }
    }

    /// <summary>
    /// Shared insert path for single and batch adds; the caller owns the connection and transaction
    /// and commits. It overwrites VchTypeId, VchNo, FullVchNo, TotalAmount and Id on the passed
    /// model.
    /// </summary>
    private async Task<int> InsertExpenseAsync(System.Data.IDbConnection cn, System.Data.IDbTransaction? transaction, Expense model)
    {
        Validate(model);
        model.VchTypeId = 16;

        // The voucher number is taken inside the caller's transaction, so a rollback also discards
        // the insert that would have used it.
        var (vchNo, fullVchNo) = await AssignVoucherNoAsync(cn, transaction, model.VchTypeId, "TblExpense", "VchNo");

        model.VchNo = vchNo;
        model.FullVchNo = fullVchNo;
        // The total is always derived, never taken from the caller: Amount 100 plus TaxAmount 15
        // stores TotalAmount 115.
        model.TotalAmount = model.Amount + model.TaxAmount;

        SqlQuery = @"
INSERT INTO `TblExpense`
(`VchTypeId`, `VchNo`, `FullVchNo`, `VchDateTime`, `BranchId`, `ExpenseAccId`, `PaidAccId`, `VendorId`,
 `Amount`, `TaxId`, `TaxAmount`, `TotalAmount`, `CurrencyId`, `ExchangeRate`, `Status`,
 `IsBillable`, `ClientId`, `ProjectId`, `RefNumber`, `Narration`, `ReceiptFileUrl`, `UserIdAdd`)
VALUES
(@VchTypeId, @VchNo, @FullVchNo, @VchDateTime, @BranchId, @ExpenseAccId, @PaidAccId, @VendorId,
 @Amount, @TaxId, @TaxAmount, @TotalAmount, @CurrencyId, @ExchangeRate, @Status,
 @IsBillable, @ClientId, @ProjectId, @RefNumber, @Narration, @ReceiptFileUrl, @UserIdAdd);
SELECT LAST_INSERT_ID();";

        // LAST_INSERT_ID runs in the same batch and connection, so it returns this row's key. The
        // key is stored on the model before the attachment and journal steps, which both reference
        // it as RefTrId.
        var newId = await cn.ExecuteScalarAsync<int>(SqlQuery, BuildParams(model), transaction);
        model.Id = newId;

        // An attachment row is written only for non-empty data. It is linked by the "Expense"
        // reference type and the new id, and a missing file name falls back to "attachment".
        if (model.AttachmentData is not null && model.AttachmentData.Length > 0)
        {
            SqlQuery = @"
INSERT INTO `TblTransactionDocument` (`RefType`, `RefTrId`, `FileName`, `FileType`, `FileSizeBytes`, `FileData`, `UserIdAdd`)
VALUES (@RefType, @RefTrId, @FileName, @FileType, @FileSizeBytes, @FileData, @UserIdAdd);";
            await cn.ExecuteAsync(SqlQuery,
                new { RefType = "Expense", RefTrId = model.Id, FileName = model.AttachmentFileName ?? "attachment",
                      FileType = model.AttachmentFileType, FileSizeBytes = (long)model.AttachmentData.Length,
                      FileData = model.AttachmentData, UserIdAdd = model.UserIdAdd }, transaction);
        }

        // Expenses in any other status are saved without journal rows.
        if (model.Status == ExpenseStatus.Posted)
            await PostAccountingAsync(cn, transaction, model);

        return newId;
    }

    /// <summary>
    /// The modify check receives the table name and record id, and validation runs before a
    /// connection opens. VchNo, FullVchNo and VchTypeId are not in the SET list, so the voucher
    /// keeps its original number.
    /// </summary>
    public async Task<bool> UpdateAsync(Expense model)
    {
        await EnsureModifyRightAsync(model.UserIdModify, AppActivity.Expense, "TblExpense", model.Id, "expense", true);
        Validate(model);

        using var cn = DapperConnection();
        if (cn.State == ConnectionState.Closed) cn.Open();
        using var tx = cn.BeginTransaction();
        try
        {
            model.TotalAmount = model.Amount + model.TaxAmount;

            SqlQuery = @"
UPDATE `TblExpense` SET
    `VchDateTime` = @VchDateTime, `BranchId` = @BranchId, `ExpenseAccId` = @ExpenseAccId, `PaidAccId` = @PaidAccId,
    `VendorId` = @VendorId, `Amount` = @Amount, `TaxId` = @TaxId, `TaxAmount` = @TaxAmount, `TotalAmount` = @TotalAmount,
    `CurrencyId` = @CurrencyId, `ExchangeRate` = @ExchangeRate, `Status` = @Status,
    `IsBillable` = @IsBillable, `ClientId` = @ClientId, `ProjectId` = @ProjectId,
    `RefNumber` = @RefNumber, `Narration` = @Narration, `ReceiptFileUrl` = @ReceiptFileUrl, `UserIdModify` = @UserIdModify
WHERE `Id` = @Id;";

            var rows = await cn.ExecuteAsync(SqlQuery, BuildParams(model), tx);
            // The books-closing guard runs inside the transaction, after the header UPDATE but
            // before the old journal rows are deleted. If it throws, the catch rolls back the
            // UPDATE too.
            await FiscalApp.Lib.Helpers.BooksClosingGuard.EnsureJournalOpenAsync(cn, tx, "Expense", model.Id, "changed");

            // All existing journal rows for this expense are removed and rebuilt only when the new
            // status is Posted. Changing a Posted expense to another status therefore leaves it
            // with no journal rows.
            SqlQuery = @"DELETE FROM `TblJournalEntry` WHERE `RefType` = 'Expense' AND `RefTrId` = @Id;";
            await cn.ExecuteAsync(SqlQuery, new { Id = model.Id }, tx);

            if (model.Status == ExpenseStatus.Posted)
                await PostAccountingAsync(cn, tx, model);

            // §18 — an edited Expense may have changed its coverage period.
            await FiscalApp.Lib.Helpers.PrepaidSourceGuard.EnsureCoveredAsync(cn, tx, "Expense", model.Id);
            tx.Commit();
            // Returns false when no row had this id, but the journal steps above still run and the
            // transaction still commits.
            return rows > 0;
        }
        catch (Exception ex)
        {
            tx.Rollback();
            throw new Exception(ex.Message, ex);
        }
    }

    /// <summary>
    /// Cancelling only sets the status and reason; the row is kept.
    /// </summary>
    public async Task<bool> CancelAsync(int id, string? reason, int userId)
    {
        await EnsureCancelRightAsync(userId, AppActivity.Expense, "expenses");
        using var cn = DapperConnection();
        if (cn.State == ConnectionState.Closed) cn.Open();
        using var tx = cn.BeginTransaction();
        try
        {
            SqlQuery = @"
UPDATE `TblExpense`
SET `Status` = @Status, `CancelReason` = @Reason, `UserIdModify` = @UserId
WHERE `Id` = @Id;";

            var rows = await cn.ExecuteAsync(SqlQuery,
                new { Status = (int)ExpenseStatus.Cancelled, Reason = reason, UserId = userId, Id = id }, tx);

            // The journal reversal is dated today, not on the voucher date, and it runs whether or
            // not the UPDATE matched a row.
            await CancelJournalAsync(cn, tx, "Expense", id, DateTime.Today, "Reversal - Expense cancelled");
            // §18 — a cancelled source stops covering any span.
            await FiscalApp.Lib.Helpers.PrepaidSourceGuard.EnsureCoveredAsync(cn, tx, "Expense", id);
            tx.Commit();
            return rows > 0;
        }
        catch (Exception ex)
        {
            tx.Rollback();
            throw new Exception(ex.Message, ex);
        }
    }

    /// <summary>
    /// Builds a balanced voucher: one debit to the expense account for Amount, an optional tax
    /// debit, and one credit to the paid account for TotalAmount. All rows carry the voucher's
    /// date, branch and project.
    /// </summary>
    private async Task PostAccountingAsync(System.Data.IDbConnection cn, System.Data.IDbTransaction? transaction, Expense model)
    {
        var journalRows = new List<JournalEntry>
        {
            new()
            { TranDate = model.VchDateTime, AccId = model.ExpenseAccId, DrAmount = model.Amount, CrAmount = 0,
              RefType = "Expense", RefTrId = model.Id, Narration = $"Expense {model.FullVchNo}", BranchId = model.BranchId,
              ProjectId = model.ProjectId }
        };

        // The tax account is looked up only when there is a positive tax amount and a tax
        // template. ExecuteScalar gives null when the template row is missing or its
        // RecevableAccId is null.
        int? taxAcc = null;
        if (model.TaxAmount > 0 && model.TaxId.HasValue)
        {
            SqlQuery = "SELECT `RecevableAccId` FROM `TblTaxTemplate` WHERE `Id` = @TaxId;";
            taxAcc = await cn.ExecuteScalarAsync<int?>(SqlQuery, new { TaxId = model.TaxId }, transaction);
        }
        // With a tax account, Amount 100 and tax 15 give Dr expense 100, Dr tax account 15 and Cr
        // paid 115. Without one, the tax is folded into the first row as Dr expense 115 against Cr
        // paid 115, so the debits still equal the credit.
        if (taxAcc.HasValue)
            journalRows.Add(new JournalEntry
            { TranDate = model.VchDateTime, AccId = taxAcc.Value, DrAmount = model.TaxAmount, CrAmount = 0,
              RefType = "Expense", RefTrId = model.Id, Narration = $"Expense {model.FullVchNo} - Input Tax", BranchId = model.BranchId,
              ProjectId = model.ProjectId });
        else if (model.TaxAmount > 0)
            journalRows[0].DrAmount += model.TaxAmount;   // no input tax account: the tax is part of the expense

        // The credit row uses the derived TotalAmount, so its value is whatever InsertExpenseAsync
        // or UpdateAsync computed just before posting.
        journalRows.Add(new JournalEntry
        { TranDate = model.VchDateTime, AccId = model.PaidAccId, DrAmount = 0, CrAmount = model.TotalAmount,
          RefType = "Expense", RefTrId = model.Id, Narration = $"Expense {model.FullVchNo}", BranchId = model.BranchId, ProjectId = model.ProjectId });

        await PostJournalEntriesAsync1(cn, transaction, journalRows, false);
    }

    /// <summary>
    /// One parameter object serves both the INSERT and the UPDATE, so it holds the union of their
    /// columns. Status is cast to int so the enum is bound as its numeric value.
    /// </summary>
    private object BuildParams(Expense m) => new
    {
        m.Id,
        m.VchTypeId,
        m.VchNo,
        m.FullVchNo,
        m.VchDateTime,
        m.BranchId,
        m.ExpenseAccId,
        m.PaidAccId,
        m.VendorId,
        m.Amount,
        m.TaxId,
        m.TaxAmount,
        m.TotalAmount,
        m.CurrencyId,
        m.ExchangeRate,
        Status = (int)m.Status,
        m.IsBillable,
        m.ClientId,
        m.ProjectId,
        m.RefNumber,
        m.Narration,
        m.ReceiptFileUrl,
        m.UserIdAdd,
        m.UserIdModify
    };

    /// <summary>
    /// Runs on every insert and update before the database is touched, and throws
    /// InvalidOperationException with a user-facing message. An Amount of zero or less is refused,
    /// but TaxAmount is not checked here.
    /// </summary>
    private void Validate(Expense model)
    {
        if (model.BranchId <= 0) throw new InvalidOperationException("Branch is required.");
        if (model.ExpenseAccId <= 0) throw new InvalidOperationException("Expense account is required.");
        if (model.PaidAccId <= 0) throw new InvalidOperationException("Paid account is required.");
        if (model.ExpenseAccId == model.PaidAccId) throw new InvalidOperationException("Expense account and paid account cannot be the same.");
        if (model.Amount <= 0) throw new InvalidOperationException("Amount must be greater than zero.");

        // For a billable expense only a null ClientId is refused; any non-null value passes this
        // check.
        if (model.IsBillable)
        {
            if (model.ClientId is null)
                throw new InvalidOperationException("A customer must be selected for a billable expense.");
        }
    }
}
