using Dapper;
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models;
using FiscalApp.Models.CommonModels;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.TransModels;
using FiscalApp.Models.TransModels.FinancialModels;
using MySqlConnector;
using System.Data;
using System.Text.RegularExpressions;

namespace FiscalApp.Lib.Repositories.TransactionRep
{
    /// <summary>
    /// Base repository for all transactional modules — invoices, receipts, journal vouchers,
    /// credit notes, debit notes etc. Centralizes the boilerplate every transaction repo
    /// needs: voucher number assignment, journal/balance posting, credit/debit application,
    /// and shared form-loading helpers.
    /// </summary>
    public abstract class TransactionRepoBase(ITenantContext tenantContext) : RepoBase(tenantContext)
    {
        /// <summary>
        /// Assigns this transaction's voucher number from the configured voucher type's own
        /// prefix and suffix length, and the next sequence number read from the module's own table.
        /// <paramref name="voucherTable"/> + <paramref name="voucherNoColumn"/> identify where the
        /// running sequence for the given <c>VchTypeId</c> is stored.
        /// Returns both the assigned number and the formatted full voucher number (prefix followed by
        /// the number zero-padded to the configured SufixLength) — see
        /// <see cref="AssignVoucherNoAsync{TMaster,TDetail}"/> for the overload that writes both onto the model.
        /// </summary>
        protected async Task<(int VchNo, string FullVchNo)> AssignVoucherNoAsync(IDbConnection cn, IDbTransaction transaction, int VchTypeId, string voucherTable, string voucherNoColumn = "VchNo")
        {
            // 1. Check input condition.
            if (VchTypeId < 1)
            {
                throw new Exception("Invalid VchTypeId!");
            }

            // 2. Update the Formatted Voucher No With Transaction Settings Prefix, Sufix, Start No, and Noof Digit.
            string SqlQuery = "SELECT `PrefixString`, `SufixLength` FROM `TblVoucherType` WHERE `Id` = @VchTypeId;";

            // QuerySingleAsync throws unless exactly one voucher type row matches.
            var vt = await cn.QuerySingleAsync<(string PrefixString, int SufixLength)>(SqlQuery,
                new { VchTypeId }, transaction);
            // The next number is the highest existing number for this voucher type plus one.
            // COALESCE makes the first voucher of a type 1.
            SqlQuery = $"SELECT COALESCE(MAX(`{SafeIdentifier(voucherNoColumn)}`), 0) + 1 FROM `{SafeIdentifier(voucherTable)}` WHERE `VchTypeId` = @VchTypeId;";

            int VchNo = await cn.ExecuteScalarAsync<int>(SqlQuery,
                new { VchTypeId }, transaction);
            string prefixText = vt.PrefixString ?? string.Empty;
            if (!string.IsNullOrEmpty(prefixText))
            {
                string yy = DateTime.Now.ToString("yy");     // e.g. "26"
                string yyyy = DateTime.Now.ToString("yyyy"); // e.g. "2026"
                // "$YYYY" must be replaced before "$YY", because "$YY" is the start of "$YYYY".
                // Replacing "$YY" first would turn "$YYYY" into the two-digit year followed by a
                // literal "YY".
                prefixText = prefixText.Replace("$YYYY", yyyy);
                prefixText = prefixText.Replace("$YY", yy);
            }
            // PadLeft only pads and never truncates. A SufixLength of 4 turns 7 into "0007", but
            // 12345 stays "12345", and a negative SufixLength throws.
            return (VchNo, prefixText + VchNo.ToString().PadLeft(vt.SufixLength, '0'));
        }

        /// <summary>
        /// Convenience overload that assigns the number AND writes the result straight onto the
        /// model (both its sequential <c>VchNo</c> and the displayed <c>FullVchNo</c>).
        /// </summary>
        protected async Task AssignVoucherNoAsync<TMaster, TDetail>(IDbConnection cn, IDbTransaction transaction, TMaster model, string voucherTable, string voucherNoColumn = "VchNo")
            where TMaster : class, ITransactionMaster<TDetail>
            where TDetail : class, IItemLine
        {
            if (model.VchTypeId < 1) throw new Exception("Invalid VchTypeId!");

            string SqlQuery = "SELECT `PrefixString`, `SufixLength` FROM `TblVoucherType` WHERE `Id` = @VchTypeId;";
            var vt = await cn.QuerySingleAsync<(string PrefixString, int SufixLength)>(SqlQuery, new { model.VchTypeId }, transaction);

            SqlQuery = $"SELECT COALESCE(MAX(`{SafeIdentifier(voucherNoColumn)}`), 0) + 1 FROM `{SafeIdentifier(voucherTable)}` WHERE `VchTypeId` = @VchTypeId;";
            int newVchNo = await cn.ExecuteScalarAsync<int>(SqlQuery, new { model.VchTypeId }, transaction);

            string prefixText = vt.PrefixString ?? string.Empty;
            if (!string.IsNullOrEmpty(prefixText))
            {
                string yy = DateTime.Now.ToString("yy");
                string yyyy = DateTime.Now.ToString("yyyy");
                prefixText = prefixText.Replace("$YYYY", yyyy);
                prefixText = prefixText.Replace("$YY", yy);
                // Only this overload swaps '/' for '-'. The tuple-returning overload keeps '/' in
                // the prefix.
                prefixText = prefixText.Replace("/", "-"); // Replace '/' with '-' safety constraint
            }

            model.VchNo = newVchNo;
            model.FullVchNo = prefixText + newVchNo.ToString().PadLeft(vt.SufixLength, '0');
        }

        /// <summary>
        /// Form of <see cref="AssignVoucherNoAsync{TMaster,TDetail}"/> that takes the line type from the model.
        /// </summary>
        protected Task AssignVoucherNoAsync<TDetail>(IDbConnection cn, IDbTransaction transaction, ITransactionMaster<TDetail> model, string voucherTable, string voucherNoColumn = "VchNo")
            where TDetail : class, IItemLine
            => AssignVoucherNoAsync<ITransactionMaster<TDetail>, TDetail>(cn, transaction, model, voucherTable, voucherNoColumn);

        /// <summary>
        /// Accepts only plain table/column names, since identifiers cannot be bound as SQL parameters.
        /// </summary>
        private static string SafeIdentifier(string name)
        {
            // Only letters, digits and underscores are allowed, so the name cannot close the
            // backtick quoting it is placed in.
            if (string.IsNullOrEmpty(name) || !Regex.IsMatch(name, "^[A-Za-z0-9_]+$"))
            {
                throw new ArgumentException("Invalid SQL identifier: " + name);
            }
            return name;
        }

        /// <summary>
        /// Persists the computed VAT/Tax trace logs to the database for audit tracking.
        /// Splits compounded tax groups into their child rows and records the Receivable/Payable accounts.
        /// </summary>
        public async Task SaveTransactionTaxLogAsync<TMaster, TDetail>(IDbConnection cn, IDbTransaction trans, TMaster master)
            where TMaster : class, ITransactionMaster<TDetail>
            where TDetail : class, IFinancialLine
        {
            if (master != null && master.Details != null)
            {
                // 1. Erase old tax logs for this transaction (cascade update/cleanup)
                var sqlDelete = "DELETE FROM TblTransactionTaxLog WHERE VchTypeId = @VchTypeId AND TransactionMasterId = @Id;";
                // Old rows are removed first so that saving the same transaction again replaces
                // its log instead of duplicating it.
                await cn.QueryAsync(sqlDelete, new { VchTypeId = master.VchTypeId, Id = master.Id }, trans);

                // 2. Prepare compounded rows and individual tax rows
                var sqlInsert = @"
                INSERT INTO TblTransactionTaxLog (
                    VchTypeId, TransactionMasterId, TransactionDetailId, LineNo, 
                    MasterTaxId, ChildTaxId, TaxName, TaxRate, 
                    TaxableAmount, TaxAmount, ReceivableAccId, PayableAccId
                ) VALUES (
                    @VchTypeId, @TransactionMasterId, @TransactionDetailId, @LineNo, 
                    @MasterTaxId, @ChildTaxId, @TaxName, @TaxRate, 
                    @TaxableAmount, @TaxAmount, @ReceivableAccId, @PayableAccId
                );";

                var logList = new List<TransactionTaxLog>();

                foreach (var detail in master.Details)
                {
                    // Lines without a positive TaxId, without a selected tax, or with TaxType.None
                    // produce no log row.
                    if (detail.TaxId > 0 && detail.SelectedTax != null && detail.SelectedTax.Type != TaxType.None)
                    {
                        // Unify single tax and compounded groups into one calculation pipeline
                        var mainTax = detail.SelectedTax;
                        
                        // A group with no children falls through to the single-tax branch and is
                        // logged with the group's own Id and rate.
                        if (mainTax.IsGroup && mainTax.Children != null && mainTax.Children.Any())
                        {
                            // Compounded Group: Distribute into individual children legs
                            decimal sumChildRates = mainTax.Children.Sum(c => c.Rate);
                            
                            foreach (var child in mainTax.Children)
                            {
                                // Each child takes a share of the line's tax in proportion to its
                                // rate. With rates 5 and 10 (sum 15) and a line tax of 30, the
                                // children get 10 and 20. Each share is rounded to 4 places on its
                                // own, so the child amounts may differ from LineTaxAmount by a
                                // fraction. A zero rate sum gives every child 0.
                                decimal ratio = sumChildRates > 0 ? (child.Rate / sumChildRates) : 0.0m;
                                
                                logList.Add(new TransactionTaxLog
                                {
                                    VchTypeId = master.VchTypeId,
                                    TransactionMasterId = master.Id,
                                    TransactionDetailId = (int)(detail.GetType().GetProperty("Id")?.GetValue(detail) ?? 0),
                                    LineNo = detail.LineNo,
                                    MasterTaxId = mainTax.Id,
                                    ChildTaxId = child.Id,
                                    TaxName = child.Name ?? "VAT Component",
                                    TaxRate = child.Rate,
                                    TaxableAmount = detail.LineTaxableAmount,
                                    TaxAmount = Math.Round(detail.LineTaxAmount * ratio, 4, MidpointRounding.AwayFromZero),
                                    ReceivableAccId = child.RecevableAccId,
                                    PayableAccId = child.PayableAccId
                                });
                            }
                        }
                        else
                        {
                            // Single Non-Group Tax: Map directly with ChildTaxId = MasterTaxId
                            logList.Add(new TransactionTaxLog
                            {
                                VchTypeId = master.VchTypeId,
                                TransactionMasterId = master.Id,
                                TransactionDetailId = (int)(detail.GetType().GetProperty("Id")?.GetValue(detail) ?? 0),
                                LineNo = detail.LineNo,
                                MasterTaxId = mainTax.Id,
                                ChildTaxId = mainTax.Id,
                                TaxName = mainTax.Name ?? "VAT",
                                TaxRate = mainTax.Rate,
                                TaxableAmount = detail.LineTaxableAmount,
                                TaxAmount = detail.LineTaxAmount,
                                ReceivableAccId = mainTax.RecevableAccId,
                                PayableAccId = mainTax.PayableAccId
                            });
                        }
                    }
                }

                if (logList.Any())
                {
                    // Dapper runs the insert once per list element. The insert is skipped entirely
                    // when no line carried a tax.
                    await cn.ExecuteAsync(sqlInsert, logList, trans);
                }
            }
        }

        /// <summary>
        /// Form of <see cref="SaveTransactionTaxLogAsync{TMaster,TDetail}"/> that takes the line type from the master.
        /// </summary>
        public Task SaveTransactionTaxLogAsync<TDetail>(IDbConnection cn, IDbTransaction trans, ITransactionMaster<TDetail> master)
            where TDetail : class, IFinancialLine
            => SaveTransactionTaxLogAsync<ITransactionMaster<TDetail>, TDetail>(cn, trans, master);

        /// <summary>
        /// Loads the first row of the <c>TblPreference</c> table, which holds the tenant's settings —
        /// typically needed by a module's Form/New/Edit load path to resolve form defaults.
        /// </summary>
        protected async Task<Preference> GetPreferencesAsync()
        {
            SqlQuery = "SELECT * FROM TblPreference LIMIT 1";
            return await GetDataSingleAsync<Preference>(SqlQuery);
        }

        /// <summary>
        /// Loads a single client by primary key for a transaction form's header.
        /// </summary>
        protected async Task<Client> IncludeTransactionClientAsync(int ClientId)
        {
            SqlQuery = "SELECT * FROM TblClient WHERE Id=@ClientId";
            return await GetDataSingleAsync<Client>(SqlQuery, new { ClientId });
        }

        /// <summary>
        /// Loads a single tax template by primary key together with its group members — used by transaction
        /// item grids to resolve the selected item's tax template. A group's rate is the sum of its children's rates.
        /// </summary>
        protected async Task<TaxTemplate?> GetTransactionItemTaxTemplateAsync(int TemplateId)
        {
            // No transaction is passed, so this read does not run inside a caller's transaction.
            using (var connection = DapperConnection())
            using (var multi = await connection.QueryMultipleAsync(@"
            SELECT * FROM TblTaxTemplate WHERE Id = @Id;
            SELECT t.* FROM TblTaxTemplate t
            INNER JOIN TblTaxGroupMembers m ON t.Id = m.ChildTaxId
            WHERE m.ParentGroupId = @Id;", new { Id = TemplateId }))
            {
                var tax = await multi.ReadFirstOrDefaultAsync<TaxTemplate>();
                if (tax != null)
                {
                    // The result sets must be read in order. The member set is read only when the
                    // template itself exists.
                    tax.Children = (await multi.ReadAsync<TaxTemplate>()).ToList();
                    if (tax.IsGroup)
                    {
                        // A group's stored rate is replaced by the sum of its members' rates, so
                        // members at 5 and 10 give the group 15.
                        tax.Rate = tax.Children.Sum(c => c.Rate);
                    }
                }
                return tax;
            }
        }

        /// <summary>
        /// Loads every Tax Template upfront so each item row of a transaction grid can resolve its own
        /// tax pick-list client-side, without one round trip per item row.
        /// </summary>
        protected async Task<IEnumerable<TaxTemplate>> GetTransactionTaxTemplateAsync()
        {
            SqlQuery = "SELECT * FROM TblTaxTemplate";
            return await GetDataListAsync<TaxTemplate>(SqlQuery, null);
        }

        /// <summary>
        /// Loads a single tenant currency (joined with its name/code/symbol) for a transaction form's header.
        /// </summary>
        protected async Task<TenantCurrency> IncludeTransactionCurrencyAsync(int CurrencyId)
        {
            // This filters on the currency's CurrencyId, not on the tenant currency row's own Id.
            SqlQuery = "SELECT tc.`Id`, tc.`CurrencyId`, tc.`ExchangeRate`, tc.`IsBaseCurrency`,\r\n       tc.`CreatedAt`, tc.`UpdatedAt`,\r\n       c.`Code` AS CurrencyCode, c.`Name` AS CurrencyName, c.`Symbol` AS CurrencySymbol\r\nFROM `TblTenantCurrency` tc\r\nINNER JOIN `TblCurrency` c ON tc.`CurrencyId` = c.`Id` WHERE CurrencyId = @CurrencyId \r\nORDER BY tc.`IsBaseCurrency` DESC, c.`Name` ASC;";
            return await GetDataSingleAsync<TenantCurrency>(SqlQuery, new { CurrencyId });
        }

        /// <summary>
        /// Loads a single project by primary key for a transaction form's header.
        /// </summary>
        protected async Task<Project> IncludeTransactionProjectAsync(int ProjectId)
        {
            SqlQuery = "SELECT * FROM TblProject WHERE Id=@ProjectId";
            return await GetDataSingleAsync<Project>(SqlQuery, new { ProjectId });
        }

        /// <summary>
        /// Loads a single employee by primary key for a transaction form's header.
        /// </summary>
        protected async Task<Employee> IncludeTransactionEmployeeAsync(int EmployeeId)
        {
            SqlQuery = "SELECT * FROM TblEmployee WHERE Id=@EmployeeId";
            return await GetDataSingleAsync<Employee>(SqlQuery, new { EmployeeId });
        }

        /// <summary>
        /// Validates that an Employee-typed transaction field resolves to an existing, active employee.
        /// <paramref name="requiredType"/> optionally also enforces a specific EmployeeType.
        /// </summary>
        protected async Task EnsureActiveEmployeeAsync(int? employeeId, string label, EmployeeType? requiredType = default)
        {
            // Both null and non-positive ids count as missing.
            if (employeeId == null || employeeId <= 0)
            {
                throw new InvalidOperationException(label + " is required.");
            }
            var employee = await IncludeTransactionEmployeeAsync(employeeId.Value);
            if (employee == null || !employee.IsActive)
            {
                throw new InvalidOperationException(label + " must be an active employee.");
            }
            // With no requiredType, any active employee passes.
            if (requiredType.HasValue && employee.EmployeeType != requiredType)
            {
                throw new InvalidOperationException(
                    $"{label} must be a {Employee.TypeText(requiredType.Value)} employee. '{employee.Name}' is {Employee.TypeText(employee.EmployeeType)}.");
            }
        }

        /// <summary>
        /// Older journal posting: writes TblJournalEntry and TblAccountBalance rows for one transaction.
        /// Deletes any previous postings for the same (RefType, RefTrId), then inserts fresh journal lines
        /// and one TblAccountBalance row per journal line, keyed by that line's own journal Id.
        /// Every JournalEntry row must have BranchId set. Superseded by
        /// <see cref="PostJournalEntriesAsync1"/>, which also enforces the books-closing and
        /// bank-reconciliation guards.
        /// </summary>
        protected async Task PostJournalEntriesAsyncOld4(IDbConnection cn, IDbTransaction transaction,
            List<JournalEntry> journalRows)
        {
            // Exclude any rows with both DrAmount and CrAmount at zero.
            var nonZeroRows = journalRows
                .Where(r => r.DrAmount != 0 || r.CrAmount != 0)
                .ToList();

            // Unlike PostJournalEntriesAsync1, an all-zero set returns here without clearing the
            // transaction's earlier postings.
            if (!nonZeroRows.Any())
            {
                return;
            }

            // Every entry must carry a branch stamp.
            if (nonZeroRows.Any(r => r.BranchId <= 0))
            {
                throw new InvalidOperationException("Every journal entry row must have a valid BranchId. Posting aborted.");
            }

            // Double-entry integrity guard — a transaction's own postings MUST net to zero between
            // Debit and Credit.
            decimal totalDebit = Math.Round(nonZeroRows.Sum(r => r.DrAmount), 4);
            decimal totalCredit = Math.Round(nonZeroRows.Sum(r => r.CrAmount), 4);
            // Totals are compared after rounding to 4 places, so differences below that are
            // treated as balanced.
            if (totalDebit != totalCredit)
            {
                throw new InvalidOperationException(
                    $"Journal entry is not balanced — Total Debit ({totalDebit:N4}) does not equal Total Credit ({totalCredit:N4}). Posting aborted.");
            }

            // All rows are expected to belong to one transaction (same RefType/RefTrId).
            var refGroups = nonZeroRows.Select(r => new { r.RefType, r.RefTrId }).Distinct().ToList();

            if (refGroups.Count > 1)
            {
                throw new InvalidOperationException("PostJournalEntriesAsync received rows belonging to more than one transaction (mixed RefType/RefTrId) — not supported.");
            }

            // The reference is taken from the first row; the check above guarantees that all rows
            // share it.
            string refType = nonZeroRows[0].RefType;
            int refTrId = nonZeroRows[0].RefTrId;

            // 1. Delete existing TblAccountBalance rows for this transaction's previous journal entries
            //    (join-delete — TblAccountBalance has no direct RefType/RefTrId column of its own).
            SqlQuery = @"
DELETE ab FROM `TblAccountBalance` ab
INNER JOIN `TblJournalEntry` je ON ab.`TrId` = je.`Id`
WHERE je.`RefType` = @RefType AND je.`RefTrId` = @RefTrId;";
            // This runs before the journal delete for the same reason: TblAccountBalance is
            // reached only through its TrId join to the journal rows.
            await cn.ExecuteAsync(SqlQuery, new { RefType = refType, RefTrId = refTrId }, transaction);

            // 2. Delete existing TblJournalEntry rows for this transaction.
            SqlQuery = "DELETE FROM `TblJournalEntry` WHERE `RefType` = @RefType AND `RefTrId` = @RefTrId;";
            await cn.ExecuteAsync(SqlQuery, new { RefType = refType, RefTrId = refTrId }, transaction);

            // 3. Insert fresh journal rows, capturing each one's LAST_INSERT_ID() so it can be
            //    used as that row's TblAccountBalance.TrId.
            SqlQuery = @"
INSERT INTO `TblJournalEntry` (`TranDate`, `AccId`, `DrAmount`, `CrAmount`, `RefType`, `RefTrId`, `Narration`, `BranchId`, `ProjectId`, `ItemId`, `ClientId`)
VALUES (@TranDate, @AccId, @DrAmount, @CrAmount, @RefType, @RefTrId, @Narration, @BranchId, @ProjectId, @ItemId, @ClientId);
SELECT LAST_INSERT_ID();";

            // Cache each distinct account's type + value-increase-by rule once per call — the same
            // account typically repeats on multiple journal rows.
            var accountTypeCache = new Dictionary<int, (int AccTypeId, string ValueIncreaseBy)>();

            foreach (var row in nonZeroRows)
            {
                long newId = await cn.ExecuteScalarAsync<long>(SqlQuery, row, transaction);
                if (!accountTypeCache.TryGetValue(row.AccId, out var acctInfo))
                {
                    SqlQuery = @"SELECT a.`AccTypeId`, at.`ValueIncreaseBy` FROM `TblAccount` a
                                 INNER JOIN `TblAccountTypes` at ON a.`AccTypeId` = at.`Id` WHERE a.`Id` = @AccId;";
                    acctInfo = await cn.QuerySingleAsync<(int AccTypeId, string ValueIncreaseBy)>(SqlQuery, new { row.AccId }, transaction);
                    accountTypeCache[row.AccId] = acctInfo;
                }
                // The stored balance is signed relative to the account's own value-increase direction:
                // a Debit-value account stores Dr-Cr, every other account stores Cr-Dr.
                decimal accBalance = acctInfo.ValueIncreaseBy == "Debit"
                    ? row.DrAmount - row.CrAmount
                    : row.CrAmount - row.DrAmount;
                SqlQuery = @"
INSERT INTO `TblAccountBalance` (`TrId`, `AccId`, `BranchId`, `VchDate`, `AccBalance`, `AccTypeId`)
VALUES (@TrId, @AccId, @BranchId, @VchDate, @AccBalance, @AccTypeId);";
                await cn.ExecuteAsync(SqlQuery, new
                {
                    TrId = newId,
                    row.AccId,
                    row.BranchId,
                    VchDate = row.TranDate,
                    AccBalance = accBalance,
                    AccTypeId = acctInfo.AccTypeId,
                }, transaction);
            }
        }

        /// <summary>
        /// Absorbs the grand-total rounding residual (Dr minus Cr) of a multi-currency transaction into
        /// the round-off account by adjusting (or adding) a balancing line. Does nothing for an exchange
        /// rate of 1, when no round-off account is given, when there are no rows, or when the residual
        /// is zero or at least 0.01 — larger differences are left for the balance validation to report.
        /// </summary>
        protected static void AbsorbConversionResidual(List<JournalEntry> journalRows, decimal exchangeRate,
            int? roundOffAccId, string narration)
        {
            if (exchangeRate == 1m || roundOffAccId == null || !journalRows.Any())
            {
                return;
            }

            // A positive residual means debits exceed credits and is offset on the credit side.
            decimal residual = Math.Round(journalRows.Sum(r => r.DrAmount) - journalRows.Sum(r => r.CrAmount), 4);
            // Only sub-cent residuals are absorbed. A difference of 0.01 or more is left in place
            // so the Dr = Cr check in posting still reports it.
            if (residual == 0m || Math.Abs(residual) >= 0.01m)
            {
                return;
            }

            var roundOffRow = journalRows.FirstOrDefault(r => r.AccId == roundOffAccId.Value);
            if (roundOffRow == null)
            {
                // A new round-off row copies date, reference, branch, project and client from the
                // first row. ItemId is not copied.
                var anchor = journalRows[0];
                roundOffRow = new JournalEntry
                {
                    TranDate = anchor.TranDate,
                    AccId = roundOffAccId.Value,
                    RefType = anchor.RefType,
                    RefTrId = anchor.RefTrId,
                    Narration = narration,
                    BranchId = anchor.BranchId,
                    ProjectId = anchor.ProjectId,
                    ClientId = anchor.ClientId,
                };
                // The caller's list is changed in place, and the added row is posted with the
                // others.
                journalRows.Add(roundOffRow);
            }

            // The residual moves the round-off row's net Cr side. With an empty row and a residual
            // of +0.004 (debits exceed credits), the row becomes Cr 0.004. With an existing Dr
            // 0.01, the net is -0.01 + 0.004 = -0.006, so the row becomes Dr 0.006 and Cr 0.
            decimal netSide = roundOffRow.CrAmount - roundOffRow.DrAmount + residual;
            roundOffRow.CrAmount = netSide > 0m ? netSide : 0m;
            roundOffRow.DrAmount = netSide < 0m ? -netSide : 0m;
        }

        /// <summary>
        /// Default journal+balance posting. Validates the non-zero rows (branch stamp, Dr/Cr balance,
        /// open accounting period), clears the transaction's previous postings, then inserts the journal
        /// rows and their TblAccountBalance rows.
        ///
        /// <paramref name="isAdditive"/> — when true, existing journal entries for this transaction are NOT
        /// cleared first, so new rows are appended after the prior ones. A normal Save uses the default
        /// <c>false</c>, which always clears-then-reinserts.
        /// </summary>
        protected async Task PostJournalEntriesAsync1(IDbConnection cn, IDbTransaction transaction,
            List<JournalEntry> journalRows, bool isAdditive = false, bool checkLockDates = true, bool throwIfUnbalanced = true)
        {
            try
            {
                // Exclude any rows with both DrAmount and CrAmount at zero.
                var nonZeroRows = journalRows
                    .Where(r => r.DrAmount != 0 || r.CrAmount != 0)
                    .ToList();

                if (!nonZeroRows.Any())
                {
                    // A full clear (edit) still has to wipe the old postings even when the re-entered
                    // transaction has no financial effect anymore — otherwise those old rows linger.
                    // A purely additive call never needs this.
                    if (!isAdditive)
                    {
                        // This looks at all rows, including zero rows, because every row may be
                        // zero here. The old postings are cleared only when the rows name exactly
                        // one transaction with a non-empty RefType and a positive RefTrId.
                        var stale = journalRows.Select(r => new { r.RefType, r.RefTrId }).Distinct().ToList();
                        if (stale.Count == 1 && !string.IsNullOrEmpty(stale[0].RefType) && stale[0].RefTrId > 0)
                        {
                            await ClearJournalEntriesAsync(cn, transaction, stale[0].RefType, stale[0].RefTrId);
                        }
                    }
                    return;
                }

                // Every entry must carry a branch stamp.
                if (nonZeroRows.Any(r => r.BranchId <= 0))
                {
                    throw new InvalidOperationException("Every journal entry row must have a valid BranchId. Posting aborted.");
                }

                // Double-entry integrity guard — a transaction's own postings MUST net to zero between
                // Debit and Credit.
                decimal totalDebit = Math.Round(nonZeroRows.Sum(r => r.DrAmount), 4);
                decimal totalCredit = Math.Round(nonZeroRows.Sum(r => r.CrAmount), 4);
                // When throwIfUnbalanced is false, an unbalanced set is posted as it stands.
                if (totalDebit != totalCredit && throwIfUnbalanced)
                {
                    throw new InvalidOperationException(
                        $"Journal entry is not balanced — Total Debit ({totalDebit:N4}) does not equal Total Credit ({totalCredit:N4}). Posting aborted.");
                }

                // Books-closing guard — every posted row's TranDate must be in an open accounting period.
                if (checkLockDates)
                    await BooksClosingGuard.EnsureOpenAsync(cn, transaction, nonZeroRows.Select(r => r.TranDate), "posted");

                // The mixed RefType/RefTrId check and the clearing happen only on a non-additive
                // call. An additive call may append rows for several transactions at once.
                if (!isAdditive)
                {
                    // All rows are expected to belong to one transaction (same RefType/RefTrId).
                    var refGroups = nonZeroRows.Select(r => new { r.RefType, r.RefTrId }).Distinct().ToList();
                    if (refGroups.Count > 1)
                    {
                        throw new InvalidOperationException("PostJournalEntriesAsync received rows belonging to more than one transaction (mixed RefType/RefTrId) — not supported.");
                    }
                    // 1/2. Delete existing TblAccountBalance + TblJournalEntry rows for this transaction's
                    //      previous journal entries.
                    await ClearJournalEntriesAsync(cn, transaction, refGroups[0].RefType, refGroups[0].RefTrId);
                }

                // 3. Insert fresh journal rows and their balance rows.
                var insertJournalSql = @"
INSERT INTO `TblJournalEntry` (`TranDate`, `AccId`, `DrAmount`, `CrAmount`, `RefType`, `RefTrId`, `Narration`, `BranchId`, `ProjectId`, `ItemId`, `ClientId`)
VALUES (@TranDate, @AccId, @DrAmount, @CrAmount, @RefType, @RefTrId, @Narration, @BranchId, @ProjectId, @ItemId, @ClientId);
SELECT LAST_INSERT_ID();";

                await InsertJournalRowsAsync(cn, transaction, nonZeroRows, insertJournalSql);
            }
            catch (Exception ex)
            {
                // The original exception type is lost here. Callers always receive a plain
                // Exception carrying the same message, with the original as InnerException, so a
                // catch on InvalidOperationException will not match.
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// The journal posting callers use: posts through <see cref="PostJournalEntriesAsync1"/>.
        /// <paramref name="isAdditive"/> and its other names — <paramref name="isReversal"/> (a second leg, such as a
        /// transfer's receiving side), <paramref name="isUpdate"/> (a later event of the same document, such as a cheque
        /// clearing), <paramref name="allowDuplicateAccountsPerRefTrId"/>, <paramref name="saveStatus"/> and
        /// <paramref name="recalcBalance"/> — append the rows to the document's existing postings instead of replacing
        /// them. <paramref name="checkLockDates"/> = false skips the books-closing check and
        /// <paramref name="throwIfUnbalanced"/> = false the Dr = Cr check.
        /// </summary>
        protected Task PostJournalEntriesAsync(IDbConnection cn, IDbTransaction transaction, List<JournalEntry> journalRows,
            bool isAdditive = false, bool isReversal = false, bool isUpdate = false, bool allowDuplicateAccountsPerRefTrId = false,
            bool saveStatus = false, bool recalcBalance = false, bool checkLockDates = true, bool throwIfUnbalanced = true)
            => PostJournalEntriesAsync1(cn, transaction, journalRows,
                isAdditive || isReversal || isUpdate || allowDuplicateAccountsPerRefTrId || saveStatus || recalcBalance,
                checkLockDates, throwIfUnbalanced);

        /// <summary>
        /// Removes a transaction's postings from TblAccountBalance and TblJournalEntry, after checking that
        /// the period is open and that none of its entries is part of a bank reconciliation.
        /// </summary>
        protected async Task ClearJournalEntriesAsync(IDbConnection cn, IDbTransaction transaction, string refType, int refTrId, string action = "edited")
        {
            // The period check comes first, so nothing below runs for a transaction in a closed
            // period.
            await BooksClosingGuard.EnsureJournalOpenAsync(cn, transaction, refType, refTrId, action);

            // Bank-reconciliation firewall: a transaction already reconciled can't be silently
            // edited/cancelled. Entries with a ReconciliationId block the operation; entries that
            // only have TblBankReconciliationLine rows have those rows removed below.
            SqlQuery = @"
SELECT je.`Id`, je.`ReconciliationId`
FROM `TblJournalEntry` je
WHERE je.`RefType` = @RefType AND je.`RefTrId` = @RefTrId
  AND (je.`ReconciliationId` IS NOT NULL OR EXISTS (
      SELECT 1 FROM `TblBankReconciliationLine` l WHERE l.`JournalEntryId` = je.`Id`
  ));";
            var reconciledEntries = (await cn.QueryAsync<(long Id, int? ReconciliationId)>(
                SqlQuery, new { RefType = refType, RefTrId = refTrId }, transaction)).ToList();
            // A ReconciliationId blocks the clear entirely. Entries linked only through
            // TblBankReconciliationLine are allowed through, and their line rows are removed
            // below.
            if (reconciledEntries.Any(e => e.ReconciliationId != null))
            {
                throw new InvalidOperationException("This transaction cannot be " + action + " because one or more of its journal entries have already been included in a completed Bank Reconciliation. Reopen or reverse the reconciliation first if a correction is genuinely needed.");
            }
            // Reconciliation-line rows are cleared as part of this same transaction so they are
            // not orphaned when the journal entries go.
            if (reconciledEntries.Any())
            {
                var reconciledIds = reconciledEntries.Select(e => e.Id).ToList();
                // Dapper expands the list parameter into an IN (...) list.
                SqlQuery = "DELETE FROM `TblBankReconciliationLine` WHERE `JournalEntryId` IN @Ids;";
                await cn.ExecuteAsync(SqlQuery, new { Ids = reconciledIds }, transaction);
            }

            // Balance history must be removed with the journal entries for the same transaction.
            SqlQuery = @"
DELETE ab FROM `TblAccountBalance` ab
INNER JOIN `TblJournalEntry` je ON ab.`TrId` = je.`Id`
WHERE je.`RefType` = @RefType AND je.`RefTrId` = @RefTrId;";
            // Balance rows are deleted before the journal rows because the join to TblJournalEntry
            // is the only way to find them. Once the journal rows are gone, their balance rows can
            // no longer be matched.
            await cn.ExecuteAsync(SqlQuery, new { RefType = refType, RefTrId = refTrId }, transaction);

            SqlQuery = "DELETE FROM `TblJournalEntry` WHERE `RefType` = @RefType AND `RefTrId` = @RefTrId;";
            await cn.ExecuteAsync(SqlQuery, new { RefType = refType, RefTrId = refTrId }, transaction);
        }

        /// <summary>
        /// Preference-driven cancel policy: either clears the transaction's postings or posts
        /// reversing entries. Returns the number of reversing rows posted (0 when cleared).
        /// </summary>
        protected async Task<int> CancelJournalAsync(IDbConnection cn, IDbTransaction transaction, string refType, int refTrId, DateTime tranDate, string narration)
        {
            var mode = await GetCancelJournalModeAsync(cn, transaction);
            // Only an explicit ClearAndDecrement preference removes the postings. Every other
            // value reverses them.
            if (mode == CancelJournalMode.ClearAndDecrement)
            {
                await ClearJournalEntriesAsync(cn, transaction, refType, refTrId, "cancelled");
                return 0;
            }
            return await ReverseJournalAsync(cn, transaction, refType, refTrId, tranDate, narration);
        }

        protected static async Task<CancelJournalMode> GetCancelJournalModeAsync(IDbConnection cn, IDbTransaction transaction)
        {
            try
            {
                int? mode = await cn.ExecuteScalarAsync<int?>(
                    "SELECT `CancelJournalMode` FROM `TblPreference` WHERE `Id` = 1;", transaction: transaction);
                // A missing Id = 1 row or a NULL value reads as null here and falls through to
                // ReverseWithReciprocal.
                return mode == (int)CancelJournalMode.ClearAndDecrement
                    ? CancelJournalMode.ClearAndDecrement
                    : CancelJournalMode.ReverseWithReciprocal;
            }
            catch (MySqlException)
            {
                // A database without the CancelJournalMode column keeps the reversal behavior.
                return CancelJournalMode.ReverseWithReciprocal;
            }
        }

        /// <summary>
        /// Posts reciprocal entries that net one existing transaction's journal postings back to zero —
        /// the alternative to <see cref="ClearJournalEntriesAsync"/> for cancelled transactions. Nets per
        /// (AccId, BranchId, ItemId, ClientId, ProjectId) so each reversing row keeps the original row's
        /// dimensions. The narration is shared by all reversing rows.
        /// <para/>
        /// Returns the number of reciprocal rows posted.
        /// </summary>
        protected async Task<int> ReverseJournalAsync(IDbConnection cn, IDbTransaction transaction, string refType, int refTrId, DateTime tranDate, string narration)
        {
            // This checks that the original postings' period is open; the reversing rows' own
            // dates are checked when they are posted.
            await BooksClosingGuard.EnsureJournalOpenAsync(cn, transaction, refType, refTrId, "cancelled");

            SqlQuery = @"
SELECT `AccId`, `BranchId`, `ItemId`, `ClientId`, `ProjectId`, SUM(`DrAmount`) - SUM(`CrAmount`) AS Net
FROM `TblJournalEntry`
WHERE `RefType` = @RefType AND `RefTrId` = @RefTrId
GROUP BY `AccId`, `BranchId`, `ItemId`, `ClientId`, `ProjectId`
HAVING ROUND(Net, 4) <> 0;";

            var nets = (await cn.QueryAsync<(int AccId, int BranchId, int? ItemId, int? ClientId, int? ProjectId, decimal Net)>(
                SqlQuery, new { RefType = refType, RefTrId = refTrId }, transaction)).ToList();

            if (!nets.Any()) return 0;

            var rows = nets.Select(r => new JournalEntry
            {
                TranDate = tranDate,
                AccId = r.AccId,
                DrAmount = r.Net < 0 ? -r.Net : 0,
                CrAmount = r.Net > 0 ? r.Net : 0,
                RefType = refType,
                RefTrId = refTrId,
                Narration = narration,
                BranchId = r.BranchId,
                ItemId = r.ItemId,
                ClientId = r.ClientId,
                ProjectId = r.ProjectId,
            }).ToList();

            // The reversal is additive, so the original rows stay and the new rows sit beside
            // them. The new rows are dated tranDate and go through the books-closing check again
            // inside posting.
            await PostJournalEntriesAsync1(cn, transaction, rows, isAdditive: true);
            return rows.Count;
        }

        /// <summary>
        /// Insert loop for one batch of JournalEntry rows, used by <see cref="PostJournalEntriesAsync1"/>.
        /// Inserts each journal row, then a TblAccountBalance row keyed by the new journal Id with the
        /// amount signed by the account type's value-increase direction.
        /// </summary>
        private async Task InsertJournalRowsAsync(IDbConnection cn, IDbTransaction transaction, List<JournalEntry> rows, string insertJournalSql)
        {
            var accountTypeCache = new Dictionary<int, (int AccTypeId, string ValueIncreaseBy)>();

            foreach (var row in rows)
            {
                long newId = await cn.ExecuteScalarAsync<long>(insertJournalSql, row, transaction);
                // A non-positive id means no usable journal Id came back. The balance row would
                // otherwise be keyed to nothing.
                if (newId <= 0)
                {
                    throw new InvalidOperationException($"newId was {newId} for AccId {row.AccId}.");
                }

                if (!accountTypeCache.TryGetValue(row.AccId, out var acctInfo))
                {
                    SqlQuery = @"SELECT a.`AccTypeId`, at.`ValueIncreaseBy` FROM `TblAccount` a
                                 INNER JOIN `TblAccountTypes` at ON a.`AccTypeId` = at.`Id` WHERE a.`Id` = @AccId;";
                    // QuerySingleAsync throws when the account or its account type is missing. The
                    // result is cached, so each account is looked up once per call.
                    acctInfo = await cn.QuerySingleAsync<(int AccTypeId, string ValueIncreaseBy)>(SqlQuery, new { row.AccId }, transaction);
                    accountTypeCache[row.AccId] = acctInfo;
                }

                // A Debit-value account stores Dr 100 as +100, and any other account stores it as
                // -100, so summing an account's rows gives its balance in its own direction.
                decimal accBalance = acctInfo.ValueIncreaseBy == "Debit"
                    ? row.DrAmount - row.CrAmount
                    : row.CrAmount - row.DrAmount;

                SqlQuery = @"
INSERT INTO `TblAccountBalance` (`TrId`, `AccId`, `BranchId`, `VchDate`, `AccBalance`, `AccTypeId`)
VALUES (@TrId, @AccId, @BranchId, @VchDate, @AccBalance, @AccTypeId);";

                await cn.ExecuteAsync(SqlQuery, new
                {
                    TrId = newId,
                    row.AccId,
                    row.BranchId,
                    VchDate = row.TranDate,
                    AccBalance = accBalance,
                    AccTypeId = acctInfo.AccTypeId,
                }, transaction);
            }
        }

        /// <summary>
        /// An account's balance: the sum of its TblAccountBalance values (one signed amount per journal row); 0 when it has none.
        /// </summary>
        public async Task<decimal> GetCurrentBalanceAsync(int accId)
        {
            // SUM over no rows yields NULL, which becomes 0. The total covers every branch and
            // every date.
            SqlQuery = "SELECT SUM(`AccBalance`) FROM `TblAccountBalance` WHERE `AccId` = @AccId;";
            return await GetDataSingleAsync<decimal?>(SqlQuery, new { AccId = accId }) ?? 0;
        }

        /// <summary>
        /// An account's balance from its rows dated on or before <paramref name="asOfDate"/>;
        /// 0 when the account has no entry on or before the date.
        /// </summary>
        public async Task<decimal> GetBalanceAsOfAsync(int accId, DateTime asOfDate)
        {
            // The date bound is inclusive.
            SqlQuery = "SELECT SUM(`AccBalance`) FROM `TblAccountBalance` WHERE `AccId` = @AccId AND `VchDate` <= @AsOfDate;";
            return await GetDataSingleAsync<decimal?>(SqlQuery, new { AccId = accId, AsOfDate = asOfDate }) ?? 0;
        }

        /// <summary>
        /// Claims up to <paramref name="amountToConsume"/> from a vendor's available Vendor Credit rows
        /// (FIFO by Id — oldest credit consumed first), recording each claim in TblVendorCreditUsage with
        /// <paramref name="usageType"/> and <paramref name="targetTrId"/>. Throws when the available credit
        /// is insufficient.
        /// </summary>
        protected async Task ConsumeVendorCreditAsync(IDbConnection cn, IDbTransaction transaction, int vendorId, decimal amountToConsume, VendorCreditUsageType usageType, int targetTrId, int userId)
        {
            var available = (await cn.QueryAsync<(int Id, decimal RemainingAmount)>(@"
SELECT `Id`, `RemainingAmount` FROM `TblVendorCredit`
WHERE `VendorId` = @VendorId AND `RemainingAmount` > 0
ORDER BY `Id` ASC;", new { VendorId = vendorId }, transaction)).ToList();

            decimal remaining = amountToConsume;
            foreach (var credit in available)
            {
                // A zero or negative amountToConsume claims nothing and does not throw.
                if (remaining <= 0) break;
                // Credits are drawn oldest first. With rows of 30 and 50 and 60 to consume, the
                // first row gives 30 and the second gives 30, leaving it at 20.
                decimal take = Math.Min(credit.RemainingAmount, remaining);

                string UpdateCreditSql = "UPDATE `TblVendorCredit` SET `RemainingAmount` = `RemainingAmount` - @Take WHERE `Id` = @Id;";
                await cn.ExecuteAsync(UpdateCreditSql, new { Take = take, Id = credit.Id }, transaction);

                string InsertUsageSql = @"
INSERT INTO `TblVendorCreditUsage` (`CreditId`, `UsageType`, `TargetTrId`, `Amount`)
VALUES (@CreditId, @UsageType, @TargetTrId, @Amount);";
                await cn.ExecuteAsync(InsertUsageSql, new { CreditId = credit.Id, UsageType = (int)usageType, TargetTrId = targetTrId, Amount = take }, transaction);

                remaining -= take;
            }

            // The earlier updates and usage rows have already been issued inside the caller's
            // transaction by the time this throws, so the caller must roll back.
            if (remaining > 0)
            {
                throw new InvalidOperationException($"Insufficient vendor credit available — short by {remaining:N2}. This should have been caught by validation earlier.");
            }
        }

        /// <summary>
        /// Total vendor credit currently unclaimed (every row's RemainingAmount summed).
        /// </summary>
        protected async Task<decimal> GetAvailableVendorCreditAsync(IDbConnection cn, IDbTransaction transaction, int vendorId)
        {
            string SqlQuery = @"
SELECT COALESCE(SUM(`RemainingAmount`), 0) FROM `TblVendorCredit` WHERE `VendorId` = @VendorId;";
            return await cn.ExecuteScalarAsync<decimal>(SqlQuery, new { VendorId = vendorId }, transaction);
        }

        /// <summary>
        /// Customer-side mirror of <see cref="ConsumeVendorCreditAsync"/> — claims credit FIFO from this
        /// customer's <c>TblCustomerCredit</c> rows, recording each claim in <c>TblCustomerCreditUsage</c>.
        /// The caller must check beforehand that enough credit is available; otherwise this throws.
        /// </summary>
        protected async Task ConsumeCustomerCreditAsync(IDbConnection cn, IDbTransaction transaction, int customerId, decimal amountToConsume, CustomerCreditUsageType usageType, int targetTrId, int userId)
        {
            var available = (await cn.QueryAsync<(int Id, decimal RemainingAmount)>(@"
SELECT `Id`, `RemainingAmount` FROM `TblCustomerCredit`
WHERE `CustomerId` = @CustomerId AND `RemainingAmount` > 0
ORDER BY `Id` ASC;", new { CustomerId = customerId }, transaction)).ToList();

            decimal remaining = amountToConsume;
            foreach (var credit in available)
            {
                if (remaining <= 0) break;
                decimal take = Math.Min(credit.RemainingAmount, remaining);

                string UpdateCreditSql = "UPDATE `TblCustomerCredit` SET `RemainingAmount` = `RemainingAmount` - @Take WHERE `Id` = @Id;";
                await cn.ExecuteAsync(UpdateCreditSql, new { Take = take, Id = credit.Id }, transaction);

                string InsertUsageSql = @"
INSERT INTO `TblCustomerCreditUsage` (`CreditId`, `UsageType`, `TargetTrId`, `Amount`)
VALUES (@CreditId, @UsageType, @TargetTrId, @Amount);";
                await cn.ExecuteAsync(InsertUsageSql, new { CreditId = credit.Id, UsageType = (int)usageType, TargetTrId = targetTrId, Amount = take }, transaction);

                remaining -= take;
            }

            // As with vendor credit, the claims already issued remain in the caller's transaction
            // when this throws.
            if (remaining > 0)
            {
                throw new InvalidOperationException($"Insufficient customer credit available — short by {remaining:N2}.");
            }
        }

        /// <summary>
        /// Customer-side mirror of <see cref="GetAvailableVendorCreditAsync"/>.
        /// </summary>
        protected async Task<decimal> GetAvailableCustomerCreditAsync(IDbConnection cn, IDbTransaction transaction, int customerId)
        {
            string SqlQuery = @"SELECT COALESCE(SUM(`RemainingAmount`), 0) FROM `TblCustomerCredit` WHERE `CustomerId` = @CustomerId;";
            return await cn.ExecuteScalarAsync<decimal>(SqlQuery, new { CustomerId = customerId }, transaction);
        }

        /// <summary>
        /// Integrity guard for allocation rows: verifies that each referenced document (or opening-balance
        /// document) exists, belongs to this party, and shares this voucher's currency.
        /// Throws InvalidOperationException on the first violation found.
        /// </summary>
        protected static async Task EnsureAllocationsMatchAsync(IDbConnection cn, IDbTransaction transaction, string docTable, string obTable, string partyColumn, int partyId, int currencyId, IEnumerable<(int? DocId, int? OBDocId)> allocations)
        {
            foreach (var a in allocations)
            {
                // When both ids are set, DocId wins and the main document table is used.
                bool isOb = a.DocId == null;
                string table = isOb ? obTable : docTable;
                int? docId = a.DocId ?? a.OBDocId;
                // A row with neither id is skipped.
                if (docId == null) continue;

                string sql = $"SELECT `FullVchNo`, `CurrencyId`, `{SafeIdentifier(partyColumn)}` AS PartyId FROM `{SafeIdentifier(table)}` WHERE `Id` = @Id;";
                // When no row matches, the default tuple comes back with FullVchNo null. A
                // document whose FullVchNo is NULL is therefore also reported as missing.
                var doc = await cn.QuerySingleOrDefaultAsync<(string? FullVchNo, int CurrencyId, int PartyId)>(sql, new { Id = docId }, transaction);

                if (doc.FullVchNo == null)
                {
                    throw new InvalidOperationException("One of the selected documents no longer exists.");
                }
                if (doc.PartyId != partyId)
                {
                    throw new InvalidOperationException($"{doc.FullVchNo} belongs to a different party.");
                }
                if (doc.CurrencyId != currencyId)
                {
                    throw new InvalidOperationException($"{doc.FullVchNo} is in a different currency. The payment currency must be the same as the document's currency.");
                }
            }
        }
    }
}
