/*
 * Stores and reads journal vouchers: a master row in TblJournalVoucherMaster with its debit and
 * credit lines in TblJournalVoucherDetail, plus, for Approved vouchers, matching journal rows
 * posted through the base class. Each write first checks the user's right and runs Validate, which
 * drops empty lines and enforces balance. It then does all its SQL in one transaction that is
 * rolled back and rethrown on any failure. Add numbers, inserts and posts; Update rewrites the
 * master, replaces lines and journal rows, then re-posts; Cancel marks the voucher and hands
 * reversal to CancelJournalAsync.
 */
using Dapper;
using System.Data;
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Lib.Repositories.TransactionRep;
using FiscalApp.Models;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.TransModels.FinancialModels;
using FiscalApp.Models.UiModels;

namespace FiscalApp.Lib.Repositories.FinancialRepo
{
    public class JournalVoucherRepository : TransactionRepoBase, IJournalVoucherRepository
    {
        public JournalVoucherRepository(ITenantContext tenantContext) : base(tenantContext) { }

        public async Task<IEnumerable<JournalVoucherMaster>> GetAllAsync()
        {
            // Inner joins leave out any voucher whose currency or branch row is missing; results
            // are newest voucher date first.
            SqlQuery = @"
SELECT m.*, cur.`Code` AS CurrencyCode, b.`Name` AS BranchName
FROM `TblJournalVoucherMaster` m
INNER JOIN `TblCurrency` cur ON m.`CurrencyId` = cur.`Id`
INNER JOIN `TblBranch` b ON m.`BranchId` = b.`Id`
ORDER BY m.`VchDateTime` DESC;";
            return await GetDataListAsync<JournalVoucherMaster>(SqlQuery);
        }

        public async Task<IEnumerable<JournalVoucherMaster>> GetFiltered(TransactionListFilter filter, List<int> accessibleBranchIds)
        {
            // Requested branches are narrowed to those the caller may access, and a null or empty
            // request means every accessible branch; e.g. request {1,5} with access {1,2,3} gives
            // {1}.
            var effectiveBranches = (filter.BranchIds != null && filter.BranchIds.Any())
                ? filter.BranchIds.Intersect(accessibleBranchIds).ToList()
                : accessibleBranchIds;
            // When no branch survives the narrowing, the method returns an empty list without
            // querying.
            if (!effectiveBranches.Any()) return Enumerable.Empty<JournalVoucherMaster>();

            // Each optional filter is skipped when its parameter is null; the search text matches
            // anywhere in FullVchNo or Narration, and this list is ordered by voucher number
            // rather than date.
            SqlQuery = @"
SELECT m.*, cur.`Code` AS CurrencyCode, b.`Name` AS BranchName
FROM `TblJournalVoucherMaster` m
INNER JOIN `TblCurrency` cur ON m.`CurrencyId` = cur.`Id`
INNER JOIN `TblBranch` b ON m.`BranchId` = b.`Id`
WHERE m.`BranchId` IN @BranchIds
  AND (@FromDate IS NULL OR m.`VchDateTime` >= @FromDate)
  AND (@ToDate IS NULL OR m.`VchDateTime` <= @ToDate)
  AND (@Status IS NULL OR m.`Status` = @Status)
  AND (@SearchText IS NULL OR m.`FullVchNo` LIKE CONCAT('%', @SearchText, '%') OR m.`Narration` LIKE CONCAT('%', @SearchText, '%'))
ORDER BY m.`VchNo` DESC";
            // LIMIT is appended only when a limit is given, so a null limit never reaches the SQL.
            if (filter.Limit.HasValue) SqlQuery += " LIMIT @Limit;";
            else SqlQuery += ";";

            return await GetDataListAsync<JournalVoucherMaster>(SqlQuery, new
            {
                BranchIds = effectiveBranches,
                FromDate = filter.FromDate,
                ToDate = filter.ToDate,
                Status = filter.Status,
                SearchText = filter.SearchText,
                Limit = filter.Limit
            });
        }

        public async Task<JournalVoucherMaster?> GetByIdAsync(int id)
        {
            // The query returns one row per detail line, each repeating the master columns, so the
            // map keyed by master Id collapses them into one voucher.
            var masterDictionary = new Dictionary<int, JournalVoucherMaster>();

            // Columns come in five groups, each opened by an Id column, matching the splitOn
            // below: master, tenant currency, project, detail, account. Columns before the next Id
            // belong to the previous object, so BranchName goes to the master and AccNumber,
            // AccName and ClientName go to the detail; reordering columns changes the mapping.
            var sql = @"
SELECT
    jm.Id, jm.VchTypeId, jm.VchNo, jm.FullVchNo, jm.VchDateTime,
    jm.BranchId, jm.CurrencyId, jm.ExchangeRate, jm.Status, jm.CancelReason,
    jm.RefNumber, jm.Narration, jm.CustomFieldData, jm.TotalDebit, jm.TotalCredit,
    jm.ProjectId, jm.UserIdAdd, jm.UserIdModify, jm.CreatedAt, jm.UpdatedAt,
    b.Name AS BranchName, cur.Code AS CurrencyCode, p.Code AS ProjectCode, p.Name AS ProjectName,

    t_cur.Id, t_cur.CurrencyId, t_cur.ExchangeRate, t_cur.IsBaseCurrency, cur.Code AS CurrencyCode, cur.Name AS CurrencyName, cur.Symbol AS CurrencySymbol,

    p.Id, p.Code, p.Name,

    jd.Id, jd.JournalVoucherId, jd.LineNo, jd.AccId, jd.DrAmount, jd.CrAmount, jd.ClientId, jd.Narration,
    a.AccNumber, a.AccName, c.ClientName,

    a.Id, a.AccNumber, a.AccName
FROM TblJournalVoucherMaster jm
LEFT JOIN TblBranch b ON jm.BranchId = b.Id
LEFT JOIN TblTenantCurrency t_cur ON jm.CurrencyId = t_cur.CurrencyId
LEFT JOIN TblCurrency cur ON cur.Id = t_cur.CurrencyId
LEFT JOIN TblProject p ON jm.ProjectId = p.Id
LEFT JOIN TblJournalVoucherDetail jd ON jm.Id = jd.JournalVoucherId
LEFT JOIN TblAccount a ON jd.AccId = a.Id
LEFT JOIN TblClient c ON jd.ClientId = c.Id
WHERE jm.Id = @Id
ORDER BY jd.LineNo ASC;
";

            try
            {
                using var connection = DapperConnection();
                using var multi = await connection.QueryMultipleAsync(sql, new { Id = id });

                // The callback runs once per row; every row returns the same master object, and
                // dataList itself is not used.
                var dataList = multi.Read<JournalVoucherMaster, TenantCurrency, Project, JournalVoucherDetail, Account, JournalVoucherMaster>(
                    (master, currency, project, detail, account) =>
                    {
                        // Only the first row sets currency, project and status name; later rows
                        // just add lines.
                        if (!masterDictionary.TryGetValue(master.Id, out var existingMaster))
                        {
                            existingMaster = master;
                            existingMaster.Details = new List<JournalVoucherDetail>();
                            existingMaster.Currency = currency;
                            existingMaster.project = project;
                            // StatusName is the enum member name of Status.
                            existingMaster.StatusName = existingMaster.Status.ToString();
                            masterDictionary.Add(existingMaster.Id, existingMaster);
                        }

                        // Through the left join a voucher with no lines still yields one row,
                        // whose detail is null or has Id 0; that row adds no line.
                        if (detail != null && detail.Id > 0)
                        {
                            detail.SelectedAccount = account;
                            existingMaster.Details.Add(detail);
                        }

                        return existingMaster;
                    },
                    splitOn: "Id,Id,Id,Id"
                ).ToList();

                // Null when no voucher has this Id.
                return masterDictionary.Values.FirstOrDefault();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex);
            }
        }

        public async Task<bool> AddAsync(JournalVoucherMaster model)
        {
            await EnsureCreateRightAsync(model.UserIdAdd, AppActivity.JournalVoucher, "journal vouchers");
            // Validate may replace Details with only its kept lines, so totals, inserts and
            // postings below see the filtered list.
            Validate(model);
            using var cn = DapperConnection();
            // BeginTransaction needs an open connection.
            if (cn.State == ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                model.VchTypeId = 2; // JV voucher type hardcoded
                // The number is taken inside this transaction, keyed by voucher type and master
                // table; it yields the sequence number and the full display number.
                var (newVchNo, newFullVchNo) = await AssignVoucherNoAsync(cn, transaction, model.VchTypeId, "TblJournalVoucherMaster");
                model.VchNo = newVchNo;
                model.FullVchNo = newFullVchNo;

                // Totals are recomputed from the lines and override anything the caller sent; e.g.
                // Dr 100, Cr 60, Cr 40 gives 100 and 100.
                model.TotalDebit = model.Details.Sum(d => d.DrAmount);
                model.TotalCredit = model.Details.Sum(d => d.CrAmount);

                // LAST_INSERT_ID in the same batch returns the new master Id, read by
                // ExecuteScalar.
                SqlQuery = @"
INSERT INTO `TblJournalVoucherMaster`
(`VchTypeId`, `VchNo`, `FullVchNo`, `VchDateTime`, `BranchId`, `CurrencyId`, `ExchangeRate`,
 `Status`, `RefNumber`, `Narration`, `CustomFieldData`, `TotalDebit`, `TotalCredit`, `ProjectId`, `UserIdAdd`)
VALUES
(@VchTypeId, @VchNo, @FullVchNo, @VchDateTime, @BranchId, @CurrencyId, @ExchangeRate,
 @Status, @RefNumber, @Narration, @CustomFieldData, @TotalDebit, @TotalCredit, @ProjectId, @UserIdAdd);
SELECT LAST_INSERT_ID();";

                var newId = await cn.ExecuteScalarAsync<int>(SqlQuery, BuildMasterParams(model), transaction);
                model.Id = newId;

                // The Id must be set first because every detail row copies it.
                await SaveDetailsAsync(cn, transaction, model);

                // Vouchers in other statuses are stored without journal rows.
                if (model.Status == JournalVoucherStatus.Approved)
                {
                    await PostAccountingAsync(cn, transaction, model);
                }

                transaction.Commit();
                return newId > 0;
            }
            catch (Exception ex)
            {
                // Rolls back the master, lines and postings written on this transaction, then
                // rethrows with the original as inner exception.
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
        }

        public async Task<bool> UpdateAsync(JournalVoucherMaster model)
        {
            await EnsureModifyRightAsync(model.UserIdModify, AppActivity.JournalVoucher, "TblJournalVoucherMaster", model.Id, "journal voucher");
            // Both checks run before the connection opens, outside the transaction; the second
            // receives whether the new status is Draft.
            await EnsureDraftSaveAllowedAsync("TblJournalVoucherMaster", model.Id, model.Status == JournalVoucherStatus.Draft, "journal voucher");
            Validate(model);
            using var cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                model.TotalDebit = model.Details.Sum(d => d.DrAmount);
                model.TotalCredit = model.Details.Sum(d => d.CrAmount);

                SqlQuery = @"
UPDATE `TblJournalVoucherMaster` SET
    `VchDateTime` = @VchDateTime, `BranchId` = @BranchId, `CurrencyId` = @CurrencyId, `ExchangeRate` = @ExchangeRate,
    `Status` = @Status, `RefNumber` = @RefNumber, `Narration` = @Narration, `CustomFieldData` = @CustomFieldData,
    `TotalDebit` = @TotalDebit, `TotalCredit` = @TotalCredit, `ProjectId` = @ProjectId, `UserIdModify` = @UserIdModify
WHERE `Id` = @Id;";

                // VchTypeId, VchNo, FullVchNo and UserIdAdd are not in the SET list, so number and
                // creator stay unchanged.
                var rows = await cn.ExecuteAsync(SqlQuery, BuildMasterParams(model), transaction);

                // Lines are replaced wholesale rather than matched, so LineNo is renumbered from 1
                // on every save.
                SqlQuery = "DELETE FROM `TblJournalVoucherDetail` WHERE `JournalVoucherId` = @Id;";
                await cn.ExecuteAsync(SqlQuery, new { Id = model.Id }, transaction);
                await SaveDetailsAsync(cn, transaction, model);

                // Edits must keep the period's books open; then reverse the
                // old postings and re-post if still Approved.
                await Helpers.BooksClosingGuard.EnsureJournalOpenAsync(cn, transaction, "JournalVoucher", model.Id, "changed");
                SqlQuery = "DELETE FROM `TblJournalEntry` WHERE `RefType` = 'JournalVoucher' AND `RefTrId` = @Id;";
                await cn.ExecuteAsync(SqlQuery, new { Id = model.Id }, transaction);

                // A voucher saved back to Draft keeps no journal rows after the delete above.
                if (model.Status == JournalVoucherStatus.Approved)
                {
                    await PostAccountingAsync(cn, transaction, model);
                }

                // Runs after the postings change and before commit, so a failure here rolls back
                // the whole edit.
                await Helpers.PrepaidSourceGuard.EnsureCoveredAsync(cn, transaction, "JournalVoucher", model.Id);
                transaction.Commit();
                // False when no master row had this Id.
                return rows > 0;
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
        }

        public async Task<bool> CancelAsync(int id, string reason, int userId)
        {
            await EnsureCancelRightAsync(userId, AppActivity.JournalVoucher, "journal vouchers");
            using var cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                // The status is set to Cancelled without reading the current status; detail lines
                // are kept.
                SqlQuery = @"
UPDATE `TblJournalVoucherMaster`
SET `Status` = @Status, `CancelReason` = @Reason, `UserIdModify` = @UserId
WHERE `Id` = @Id;";
                var rows = await cn.ExecuteAsync(SqlQuery, new { Status = (int)JournalVoucherStatus.Cancelled, Reason = reason, UserId = userId, Id = id }, transaction);

                // Unlike Update, journal rows are not deleted here; CancelJournalAsync gets
                // today's date and a reversal narration instead.
                await CancelJournalAsync(cn, transaction, "JournalVoucher", id, DateTime.Today, "Reversal - Journal Voucher cancelled");
                await Helpers.PrepaidSourceGuard.EnsureCoveredAsync(cn, transaction, "JournalVoucher", id);
                transaction.Commit();
                return rows > 0;
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
        }

        private async Task PostAccountingAsync(IDbConnection cn, IDbTransaction? transaction, JournalVoucherMaster model)
        {
            // One journal row per detail line, dated with the voucher date; a blank line narration
            // becomes "Journal Voucher " followed by the full voucher number.
            var entries = model.Details.Select(line => new JournalEntry
            {
                TranDate = model.VchDateTime,
                AccId = line.AccId,
                DrAmount = line.DrAmount,
                CrAmount = line.CrAmount,
                RefType = "JournalVoucher",
                RefTrId = model.Id,
                BranchId = model.BranchId,
                Narration = string.IsNullOrWhiteSpace(line.Narration) ? "Journal Voucher " + model.FullVchNo : line.Narration,
            });
            await PostJournalEntriesAsync(cn, transaction, entries.ToList(), false);
        }

        private async Task SaveDetailsAsync(IDbConnection cn, IDbTransaction transaction, JournalVoucherMaster model)
        {
            // With no lines nothing is written and LineNo is not touched.
            if (!model.Details.Any()) return;
            int lineNo = 1;
            foreach (var detail in model.Details)
            {
                // Lines get LineNo 1, 2, 3 and so on in list order, which GetByIdAsync sorts by.
                detail.JournalVoucherId = model.Id;
                detail.LineNo = lineNo++;
            }
            SqlQuery = @"
INSERT INTO `TblJournalVoucherDetail`
(`JournalVoucherId`, `LineNo`, `AccId`, `DrAmount`, `CrAmount`, `ClientId`, `Narration`)
VALUES
(@JournalVoucherId, @LineNo, @AccId, @DrAmount, @CrAmount, @ClientId, @Narration);";
            // Given a list, Dapper executes the insert once per line within the transaction.
            await cn.ExecuteAsync(SqlQuery, model.Details, transaction);
        }

        /// <summary>
        /// Shared by insert and update; Status is sent as its integer value.
        /// </summary>
        private object BuildMasterParams(JournalVoucherMaster m) => new
        {
            m.Id, m.VchTypeId, m.VchNo, m.FullVchNo, m.VchDateTime, m.BranchId, m.CurrencyId, m.ExchangeRate,
            Status = (int)m.Status, m.RefNumber, m.Narration, m.CustomFieldData, m.TotalDebit, m.TotalCredit,
            m.ProjectId, m.UserIdAdd, m.UserIdModify,
        };

        private void Validate(JournalVoucherMaster model)
        {
            if (model.BranchId <= 0)
                throw new InvalidOperationException("Branch is required.");

            // Keeps lines with an account and a positive amount; e.g. (acc 5, Dr 100), (acc 0, Dr
            // 50), (acc 7, Cr 100), (acc 8, 0, 0) keeps two, and a line with only a negative
            // amount is dropped.
            var lines = model.Details.Where(d => d.AccId > 0 && (d.DrAmount > 0 || d.CrAmount > 0)).ToList();
            if (lines.Count < 2)
                throw new InvalidOperationException("A journal voucher requires at least two account lines.");

            foreach (var l in lines)
            {
                if (l.DrAmount > 0 && l.CrAmount > 0)
                    throw new InvalidOperationException("A single line cannot have both a debit and a credit amount.");
            }

            decimal totalDr = lines.Sum(d => d.DrAmount);
            decimal totalCr = lines.Sum(d => d.CrAmount);
            // Totals are compared after rounding to two places, so 100.004 against 99.996 passes
            // as 100.00 each.
            if (Math.Round(totalDr, 2) != Math.Round(totalCr, 2))
                throw new InvalidOperationException($"Journal voucher is not balanced. Total Debit ({totalDr:N2}) must equal Total Credit ({totalCr:N2}).");

            // The caller's list is replaced so dropped lines are neither saved nor posted.
            model.Details = lines;
        }
    }
}
