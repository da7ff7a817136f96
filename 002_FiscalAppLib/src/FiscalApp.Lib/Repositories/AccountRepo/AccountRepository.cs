/*
 * Manages chart-of-accounts records in MySQL through Dapper and builds the balance and ledger
 * views over them. Single and batch creation validate input, check account-number uniqueness and
 * user rights, then insert inside a transaction. The Account's FullPathName and AccountLevel come
 * from ValidateAndOptimizeModelAsync, which must run before a single insert or update. Read paths
 * load one account with its type and active children, assemble an in-memory tree with rolled-up
 * balances, or total TblAccountBalance rows for balances and ledgers. The ledger result feeds the
 * Excel export. Every method overwrites the shared SqlQuery member just before each query it runs.
 */
using ClosedXML.Excel;
using Dapper;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.NonDBModels;
using MySqlConnector;
using System.Data;

namespace FiscalApp.Lib.Repositories.AccountRepo
{
    /// <summary>
    /// Implements both the account-specific repository and the generic master repository for
    /// Account. Connections and the query helpers come from RepoBase, which receives the tenant
    /// context.
    /// </summary>
    public class AccountRepository : RepoBase, IAccountRepository, IMasterRepository<Account>
    {
        public AccountRepository(ITenantContext tenantContext) : base(tenantContext)
        {
        }

        /// <summary>
        /// Creates one account. It validates and derives fields, checks that the number is unused,
        /// then checks the user and the Add right, and finally inserts inside a transaction. It
        /// returns true on success and throws otherwise. Any database failure is rolled back and
        /// rethrown as a plain Exception carrying only the message.
        /// </summary>
        public async Task<bool> AddAsync(Account model)
        {
            // Validation must come before the uniqueness check because it trims AccNumber. The
            // lookup therefore compares the trimmed number. It also fills FullPathName and
            // AccountLevel, which the INSERT needs.
            await ValidateAndOptimizeModelAsync(model);
            await EnsureNumberNotUsedAsync(model);

            if (model.UserIdCreated <= 0)
                throw new Exception("Invalid User!!!");
            if (!await IsUserAuthorizeAsync(model.UserIdCreated, AppActivity.Account, RightType.Add))
                throw new Exception("User not authorized!!!");

            // New accounts always start unfrozen and active, whatever values the caller supplied.
            model.IsFreeze = false;
            model.IsActive = true;

            using (IDbConnection cn = DapperConnection())
            {
                // BeginTransaction needs an open connection, so the connection is opened
                // explicitly if it is not already open.
                if (cn.State != ConnectionState.Open) cn.Open();
                using (IDbTransaction transaction = cn.BeginTransaction())
                {
                    try
                    {
                        SqlQuery = @"INSERT INTO TblAccount 
                                 (ParentId,AccTypeId,AccNumber,AccName,RegionalName,Description,Note,
                                    FullPathName,AccountLevel,OpBalTrId,
                                    IsGroup,IsFreeze,IsActive,
                                    UserIdCreated) 
                                 VALUES 
                                 (@ParentId,@AccTypeId,@AccNumber,@AccName,@RegionalName,@Description,@Note,
                                    @FullPathName,@AccountLevel,@OpBalTrId,
                                    @IsGroup,@IsFreeze,@IsActive,
                                    @UserIdCreated);
                                SELECT LAST_INSERT_ID();";

                        // Dapper binds each @parameter to the model property with the same name.
                        await cn.ExecuteAsync(SqlQuery, model, transaction);
                        transaction.Commit();
                        return true;
                    }
                    catch (Exception ex)
                    {
                        // Rolls back so that a failed insert leaves no partial row before the
                        // error is rethrown.
                        transaction.Rollback();
                        throw new Exception(ex.Message);
                    }
                }
            }

        }

        private async Task EnsureNumberNotUsedAsync(Account model)
        {
            SqlQuery = "SELECT `AccName` FROM `TblAccount` WHERE `AccNumber` = @AccNumber AND `Id` <> @Id LIMIT 1;";
            var holder = await this.ExecuteScalarAsync<string>(SqlQuery, new { model.AccNumber, model.Id });
            if (holder != null)
                throw new InvalidOperationException($"Account number {model.AccNumber} is already used by '{holder}'.");
        }

        /// <summary>
        /// Creates a whole batch of accounts under one group in a single transaction.
        /// Every row is validated (shape, duplicates, then uniqueness in one DB pass)
        /// before any row is written, so a bad entry rejects the whole batch.
        /// </summary>
        public async Task<int> AddManyAsync(AccountBulkCreateRequest request)
        {
            // Authorization runs before any lookup, so an unauthorized caller learns nothing about
            // types or parents.
            if (request.UserId <= 0)
                throw new Exception("Invalid User!!!");
            if (!await IsUserAuthorizeAsync(request.UserId, AppActivity.Account, RightType.Add))
                throw new Exception("User not authorized!!!");

            var accType = await GetAccountTypeByIdAsync(request.AccTypeId) ??
                throw new InvalidOperationException("Invalid account type.");

            // Every row in the batch gets the same level. Top-level rows get 1, and rows under a
            // parent get the parent's level plus one, so a parent at level 2 gives rows at level
            // 3.
            int level = 1;
            if (request.ParentId > 0)
            {
                var parent = await GetByIdAsync(request.ParentId);
                if (parent == null || !parent.IsGroup)
                    throw new InvalidOperationException("Invalid parent group.");
                if (parent.AccTypeId != request.AccTypeId)
                    throw new InvalidOperationException($"The group '{parent.AccName}' belongs to another account type.");
                level = parent.AccountLevel + 1;
            }

            // Normalize every row: trim, turn blanks into null.
            var rows = request.Rows.Select((r, i) => new
            {
                RowNo = i + 1,
                Number = NullIfBlank(r.AccNumber),
                Name = NullIfBlank(r.AccName),
                Regional = NullIfBlank(r.RegionalName),
                Description = NullIfBlank(r.Description)
            }).Where(r => !(r.Number == null && r.Name == null && r.Regional == null && r.Description == null))
              .ToList();

            // RowNo was assigned before blank rows were filtered out, so messages refer to the
            // rows as submitted. If row 1 is blank and row 2 lacks a name, the message says "Row
            // 2". This check fails only when every submitted row was blank in all four fields.
            if (!rows.Any())
                throw new InvalidOperationException("Enter at least one account.");

            // All three checks add to this list, and the list is thrown as one space-joined
            // message. The caller therefore sees every problem at once instead of only the first.
            var errors = new List<string>();

            // 1) Per-row shape checks.
            foreach (var r in rows)
            {
                // Number and name are checked independently, so a single row can produce two
                // errors.
                if (r.Number == null)
                    errors.Add($"Row {r.RowNo}: account number is required.");
                else if (r.Number.Length > 50)
                    errors.Add($"Row {r.RowNo}: account number can be at most 50 characters.");

                if (r.Name == null)
                    errors.Add($"Row {r.RowNo}: account name is required.");
                else if (r.Name.Length > 150)
                    errors.Add($"Row {r.RowNo}: account name can be at most 150 characters.");
            }

            // 2) Duplicates inside the batch itself ignoring case.
            foreach (var dupe in rows.Where(r => r.Number != null)
                                     .GroupBy(r => r.Number, StringComparer.OrdinalIgnoreCase)
                                     .Where(g => g.Count() > 1))
            {
                // Grouping ignores case. "A1" in rows 2 and 5 plus "a1" in row 7 therefore give
                // one message listing rows 2, 5, 7, and the key shows the spelling of the first
                // row.
                errors.Add($"Account number {dupe.Key} is entered more than once (rows {string.Join(", ", dupe.Select(d => d.RowNo))}).");
            }

            // 3) Duplicates against existing accounts, one DB round trip for the whole batch.
            var numbers = rows.Where(r => r.Number != null).Select(r => r.Number).Distinct().ToList();
            // Distinct here uses the default comparer, so "A1" and "a1" are both sent to the
            // lookup. Rows without a number were already reported and are skipped.
            if (numbers.Any())
            {
                // Dapper expands the @Numbers list into an IN (...) list with one parameter per
                // value. Each existing match adds one error.
                SqlQuery = "SELECT `AccNumber`, `AccName` FROM `TblAccount` WHERE `AccNumber` IN @Numbers;";
                var existing = await this.GetDataListAsync<(string Number, string Name)>(
                    SqlQuery, new { Numbers = numbers });
                foreach (var ex in existing)
                    errors.Add($"Account number {ex.Number} is already used by '{ex.Name}'.");
            }

            // Throwing here, before any connection is opened, guarantees that a batch with any
            // error writes nothing.
            if (errors.Any())
                throw new InvalidOperationException(string.Join(" ", errors));

            // Everything validated. Insert all rows or none.
            using var cn = DapperConnection();
            // The using declarations dispose the transaction and the connection when the method
            // returns or throws.
            if (cn.State != ConnectionState.Open) cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                // Note, OpBalTrId, IsGroup, IsFreeze and IsActive are fixed in the SQL.
                // Bulk-created accounts are therefore always active, unfrozen leaf accounts with
                // no note.
                SqlQuery = @"INSERT INTO TblAccount
                         (ParentId,AccTypeId,AccNumber,AccName,RegionalName,Description,Note,
                            FullPathName,AccountLevel,OpBalTrId,
                            IsGroup,IsFreeze,IsActive,
                            UserIdCreated)
                         VALUES
                         (@ParentId,@AccTypeId,@AccNumber,@AccName,@RegionalName,@Description,NULL,
                            @FullPathName,@AccountLevel,0,
                            0,0,1,
                            @UserIdCreated);";

                // Each row is a separate INSERT on the same transaction, executed in submitted
                // order. One failing row rolls back every row already inserted.
                foreach (var r in rows)
                {
                    // FullPathName follows the same pattern as ValidateAndOptimizeModelAsync, so
                    // "Cash" under a type named "Asset" becomes "Cash [Asset]".
                    await cn.ExecuteAsync(SqlQuery, new
                    {
                        request.ParentId,
                        request.AccTypeId,
                        AccNumber = r.Number,
                        AccName = r.Name,
                        RegionalName = r.Regional,
                        r.Description,
                        FullPathName = r.Name + " [" + accType.TypeName + "]",
                        AccountLevel = level,
                        UserIdCreated = request.UserId
                    }, transaction);
                }

                transaction.Commit();
                // Returns the number of non-blank rows inserted, which can be smaller than the
                // number of rows submitted.
                return rows.Count;
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                // Unlike the single-row path, this rethrow keeps the original exception as
                // InnerException.
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Updates one account. It loads the stored row first, refuses a type change on a locked
        /// account, then validates and derives fields. Uniqueness is checked only when the number
        /// changes, and the user's Edit right is checked last. The stored row must exist, or the
        /// method throws before any validation.
        /// </summary>
        public async Task<bool> UpdateAsync(Account model)
        {
            var currentData = await GetByIdAsync(model.Id);
            if (currentData == null)
                throw new Exception("No data found to update!!!");

            if (currentData.IsLocked && currentData.AccTypeId != model.AccTypeId)
                throw new Exception("Not allowed to change type of locked account!!!");

            await ValidateAndOptimizeModelAsync(model);

            // The stored number is trimmed and compared ignoring case against the already-trimmed
            // new number. A stored " ab12 " and a new "AB12" count as unchanged and skip the
            // lookup.
            if (!string.Equals(currentData.AccNumber?.Trim(), model.AccNumber, StringComparison.OrdinalIgnoreCase))
                await EnsureNumberNotUsedAsync(model);

            if (model.UserIdModified <= 0)
                throw new Exception("Invalid User!!!");
            if (!await IsUserAuthorizeAsync(model.UserIdModified, AppActivity.Account, RightType.Edit))
                throw new Exception("User not authorized!!!");

            using (IDbConnection cn = DapperConnection())
            {
                if (cn.State != ConnectionState.Open) cn.Open();
                using (IDbTransaction transaction = cn.BeginTransaction())
                {
                    try
                    {
                        // IsGroup, OpBalTrId and UserIdCreated are not in the SET list, so an
                        // update never changes them.
                        SqlQuery = @"UPDATE TblAccount SET 
                                    ParentId=@ParentId,
                                    AccTypeId=@AccTypeId,
                                    AccNumber=@AccNumber,
                                    AccName=@AccName,
                                    RegionalName=@RegionalName,
                                    Description=@Description,
                                    Note=@Note,
                                    FullPathName=@FullPathName,
                                    AccountLevel=@AccountLevel,
                                    IsFreeze=@IsFreeze,
                                    IsActive=@IsActive,
                                    UserIdModified=@UserIdModified
                                    WHERE Id=@Id;";

                        await cn.ExecuteAsync(SqlQuery, model, transaction);

                        transaction.Commit();
                        return true;
                    }
                    catch (Exception ex)
                    {
                        transaction.Rollback();
                        throw new Exception(ex.Message);
                    }
                }
            }

        }

        /// <summary>
        /// Returns true when a row was deleted and false when no row had that id. MySQL error 1451
        /// is a foreign-key failure: other rows still reference this account, and it is reported as
        /// InvalidOperationException.
        /// </summary>
        public async Task<bool> DeleteAsync(int id)
        {
            SqlQuery = "DELETE FROM TblAccount WHERE Id = @Id";
            try { return await ExecuteAsync(SqlQuery, new { Id = id }) > 0; }
            catch (MySqlException ex) when (ex.Number == 1451)
            { throw new InvalidOperationException("This account cannot be deleted because it is actively assigned to transactions or configurations.", ex); }
            catch (Exception ex) { throw new Exception(ex.Message); }
        }
        /// <summary>
        /// Status toggling is not supported here; this always throws NotSupportedException.
        /// </summary>
        public Task<bool> ToggleStatusAsync(int id, bool isActive)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// With accTypes null, every group account is returned. Otherwise the integer type ids are
        /// joined into the IN list as literal text.
        /// </summary>
        public async Task<IEnumerable<Account>> GetAccountGroupsAsync(int[] accTypes = null)
        {
            SqlQuery = "SELECT * FROM TblAccount WHERE IsGroup=1 "
                + (accTypes != null ? " AND AccTypeId IN(" + string.Join(",", accTypes) + ")" : "");
            return await this.GetDataListAsync<Account>(SqlQuery);

        }

        /// <summary>
        /// Returns leaf accounts with their type name in AccTypeName. The LEFT JOIN keeps an
        /// account even when its type row is absent.
        /// </summary>
        public async Task<IEnumerable<Account>> GetAccountsAsync(int[] accTypes = null)
        {
            SqlQuery = @"SELECT a.*,t.TypeName AccTypeName 
                        FROM `TblAccount` AS a 
                        LEFT JOIN TblAccountTypes AS t ON t.Id=a.AccTypeId 
                        WHERE IsGroup=0 "
                + (accTypes != null ? " AND AccTypeId IN( " + string.Join(",", accTypes) + " )" : "");
            return await this.GetDataListAsync<Account>(SqlQuery);
        }

        /// <summary>
        /// Callers treat a null result as an unknown account type.
        /// </summary>
        public async Task<AccountType> GetAccountTypeByIdAsync(int typeId)
        {
            SqlQuery = "SELECT * FROM TblAccountTypes WHERE Id=@typeId";
            return await this.GetDataSingleAsync<AccountType>(SqlQuery, new { typeId });
        }

        public async Task<IEnumerable<AccountType>> GetAccountTypesAsync()
        {
            SqlQuery = "SELECT * FROM TblAccountTypes";
            return await this.GetDataListAsync<AccountType>(SqlQuery);
        }


        /// <summary>
        /// Returns only the root nodes. Descendants are reached through each node's Children.
        /// </summary>
        public async Task<IEnumerable<Account>> GetAllAsync()
        {
            //return a tree structure of all active accounts
            return await GetChartOfAccountsTreeAsync();
        }

        /// <summary>
        /// Loads one account with its type and its active direct children in a single query. Dapper
        /// multi-mapping splits each row at the AccountTypeId column and at the second Id column.
        /// The query yields one row per active child, or one row with null child columns when there
        /// are none. The result is null when no row matches, including when the type row is missing
        /// because of the INNER JOIN.
        /// </summary>
        public async Task<Account> GetByIdAsync(int id)
        {
            SqlQuery = @"
            SELECT 
                a.*, 
                t.Id AS AccountTypeId, t.TypeName, t.MasterType, t.ValueIncreaseBy,
                c.Id, c.AccNumber, c.AccName, c.IsGroup, c.AccountLevel, c.AccTypeId
            FROM TblAccount a
            INNER JOIN TblAccountTypes t ON a.AccTypeId = t.Id
            LEFT JOIN TblAccount c ON c.ParentId = a.Id AND c.IsActive = 1
            WHERE a.Id = @Id;";

            // Captured by the map lambda so that every row folds into this one instance instead of
            // yielding one Account per row.
            Account parentAccount = null;

            using (IDbConnection connection = DapperConnection())
            {
                await connection.QueryAsync<Account, AccountType, Account, Account>(
                    SqlQuery,
                    (account, accountType, child) =>
                    {
                        // Only the first row supplies the parent and its type. Later rows
                        // contribute children only.
                        if (parentAccount == null)
                        {
                            parentAccount = account;
                            parentAccount.accountType = accountType;
                            parentAccount.Children = new List<Account>();
                        }

                        // Dapper passes null for a child whose columns are all null, which covers
                        // an account with no children. The Id check keeps each child once.
                        if (child != null && !parentAccount.Children.Any(c => c.Id == child.Id))
                        {
                            child.Id = child.Id;
                            parentAccount.Children.Add(child);
                        }

                        return parentAccount;
                    },
                    new { Id = id },
                    splitOn: "AccountTypeId,Id"
                );

                // Returns the assembled account, or null when the query produced no rows.
                return parentAccount;
            }
        }

        /// <summary>
        /// Builds the active-account tree without balances. An account whose parent is not in the
        /// active set becomes a root, as does one with ParentId 0.
        /// </summary>
        public async Task<IEnumerable<Account>> GetChartOfAccountsTreeAsyncOld()
        {
            var allAccounts = (await this.GetDataListAsync<Account>(@"
            SELECT a.*, t.TypeName AS AccTypeName 
            FROM TblAccount a
            INNER JOIN TblAccountTypes t ON a.AccTypeId = t.Id
            WHERE a.IsActive = 1
            ORDER BY a.AccNumber ASC;")).ToList();

            // Indexing by Id lets each account find its parent in one lookup, whatever order the
            // rows arrive in.
            var dictionary = allAccounts.ToDictionary(a => a.Id);
            var tree = new List<Account>();

            foreach (var account in allAccounts)
            {
                account.Children ??= new List<Account>();

                if (account.ParentId > 0 && dictionary.TryGetValue(account.ParentId, out var parent))
                {
                    parent.Children ??= new List<Account>();
                    parent.Children.Add(account);
                    account.ParentAccNumber = parent.AccNumber;
                    account.ParentAccName = parent.AccName;
                }
                else
                {
                    tree.Add(account);
                }
            }

            return tree;
        }

        /// <summary>
        /// Same query and tree building as GetChartOfAccountsTreeAsync, including the balance
        /// roll-up. It differs only in the scale of the zero literal in COALESCE.
        /// </summary>
        public async Task<IEnumerable<Account>> GetChartOfAccountsTreeAsyncOld1()
        {
            try
            {
                SqlQuery = @"
            SELECT 
                a.*, 
                t.TypeName AS AccTypeName,
                COALESCE(b.TotalBalance, 0.000) AS AccBalance
            FROM TblAccount a
            INNER JOIN TblAccountTypes t ON a.AccTypeId = t.Id
            LEFT JOIN (
                SELECT AccId, SUM(AccBalance) AS TotalBalance 
                FROM TblAccountBalance 
                GROUP BY AccId
            ) b ON b.AccId = a.Id
            WHERE a.IsActive = 1
            ORDER BY a.AccNumber ASC;";

                var allAccounts = (await this.GetDataListAsync<Account>(SqlQuery)).ToList();

                var dictionary = allAccounts.ToDictionary(a => a.Id);
                var tree = new List<Account>();

                // 1. Group the items into a mapping hierarchy structure
                foreach (var account in allAccounts)
                {
                    account.Children ??= new List<Account>();

                    if (account.ParentId > 0 && dictionary.TryGetValue(account.ParentId, out var parent))
                    {
                        parent.Children ??= new List<Account>();
                        parent.Children.Add(account);
                        account.ParentAccNumber = parent.AccNumber;
                        account.ParentAccName = parent.AccName;
                    }
                    else
                    {
                        tree.Add(account);
                    }
                }

                // 2. Perform a bottom-up or top-down traversal to sum up child balances into groups recursively
                foreach (var rootNode in tree)
                {
                    CalculateRecursiveGroupBalances(rootNode);
                }
                return tree;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Loads every active account with the sum of its own balance rows, links the accounts into
        /// a tree, then adds each subtree's total into its group.
        /// </summary>
        public async Task<IEnumerable<Account>> GetChartOfAccountsTreeAsync()
        {
            try
            {
                SqlQuery = @"
SELECT 
    a.*, 
    t.TypeName AS AccTypeName,
    COALESCE(b.TotalBalance, 0.0000) AS AccBalance
FROM TblAccount a
INNER JOIN TblAccountTypes t ON a.AccTypeId = t.Id
LEFT JOIN (
    SELECT AccId, SUM(AccBalance) AS TotalBalance 
    FROM TblAccountBalance 
    GROUP BY AccId
) b ON b.AccId = a.Id
WHERE a.IsActive = 1
ORDER BY a.AccNumber ASC;";
                // All accounts and their own balances arrive in one round trip. The ORDER BY makes
                // each Children list follow AccNumber string order.
                var allAccounts = (await this.GetDataListAsync<Account>(SqlQuery)).ToList();

                // 1. Map nested hierarchy
                var dictionary = allAccounts.ToDictionary(a => a.Id);
                var tree = new List<Account>();

                foreach (var account in allAccounts)
                {
                    account.Children ??= new List<Account>();

                    // ParentId 0, or a parent that is inactive or missing, makes the account a
                    // root.
                    if (account.ParentId > 0 && dictionary.TryGetValue(account.ParentId, out var parent))
                    {
                        parent.Children ??= new List<Account>();
                        parent.Children.Add(account);
                        account.ParentAccNumber = parent.AccNumber;
                        account.ParentAccName = parent.AccName;
                    }
                    else
                    {
                        tree.Add(account);
                    }
                }

                // 2. Aggregate balances upward through the tree (Post-Order Traversal)
                foreach (var rootNode in tree)
                {
                    // The roll-up mutates AccBalance in place. The objects are freshly loaded on
                    // each call, so totals never accumulate across calls.
                    CalculateRecursiveGroupBalances(rootNode);
                }

                return tree;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }
        /// <summary>
        /// Recursively calculates and updates the group balance by summing the balances of all child accounts.
        /// </summary>
        /// <param name="node">The current containing account object inside the tree map.</param>
        /// <returns>The aggregated balance value of the current node.</returns>
        private decimal CalculateRecursiveGroupBalances(Account node)
        {
            // 1. Base Case: If the item contains no child accounts, return its individual balance value as-is
            if (node.Children == null || !node.Children.Any())
            {
                // A leaf's total is just its own balance.
                return node.AccBalance;
            }

            // Post-order sum: a node adds its children's rolled-up totals to its own balance. A
            // group with own 0 and children of 100 and (own 10 plus a child of 5 = 15) ends at
            // 115.
            decimal childrenSum = 0;

            // 2. Recursive Step: Loop through child components to run sub-aggregations 
            foreach (var child in node.Children)
            {
                childrenSum += CalculateRecursiveGroupBalances(child);
            }

            // 3. Aggregate Step: Update group balance mapping to include descendant ledger values
            node.AccBalance = node.AccBalance + childrenSum;

            // Returning the updated value lets the parent's loop add it directly without reading
            // the child again.
            return node.AccBalance;
        }

        /// <summary>
        /// A leaf returns the sum of its own balance rows. A group returns the sum over all
        /// descendants found by the recursive CTE, including inactive ones but excluding the
        /// group's own rows. An unknown id throws InvalidOperationException.
        /// </summary>
        public async Task<decimal> GetCurrentBalanceAsync(int accId)
        {
            SqlQuery = "SELECT `IsGroup` FROM `TblAccount` WHERE `Id` = @Id;";
            var isGroup = await this.GetDataSingleAsync<bool?>(SqlQuery, new { Id = accId });
            if (isGroup == null)
                throw new InvalidOperationException($"Account {accId} not found.");

            if (isGroup.Value)
            {
                SqlQuery = @"
WITH RECURSIVE descendants AS (
    SELECT `Id` FROM `TblAccount` WHERE `ParentId` = @AccId
    UNION ALL
    SELECT c.`Id` FROM `TblAccount` c INNER JOIN descendants d ON c.`ParentId` = d.`Id`
)
SELECT COALESCE(SUM(ab.`AccBalance`), 0)
FROM `TblAccountBalance` ab
WHERE ab.`AccId` IN (SELECT `Id` FROM descendants);";
            }
            else
            {
                SqlQuery = "SELECT COALESCE(SUM(`AccBalance`), 0) FROM `TblAccountBalance` WHERE `AccId` = @AccId;";
            }

            // Both query variants take @AccId, so one parameter object serves either branch.
            return await this.GetDataSingleAsync<decimal>(SqlQuery, new { AccId = accId });
        }

        /// <summary>
        /// Returns one signed balance per requested leaf account. Debit-increasing types keep the
        /// raw sum, and all other types are negated, so a credit-type account whose rows sum to
        /// -500 reports 500. Group accounts in the list are dropped, and an empty array returns
        /// immediately without a query.
        /// </summary>
        public async Task<IEnumerable<AccountDrCrBalance>> GetDrCrBalancesAsync(int[] accIds, string? excludeRefType = null, int? excludeRefTrId = null)
        {
            if (accIds.Length == 0)
                return Enumerable.Empty<AccountDrCrBalance>();

            // Exclusion applies only when both a reference type and a positive reference id are
            // given. It then ignores balance rows from journal entries created for that document.
            var excludeClause = string.IsNullOrEmpty(excludeRefType) || excludeRefTrId is null or <= 0
                ? ""
                : " AND ab.`TrId` NOT IN (SELECT je.`Id` FROM `TblJournalEntry` je WHERE je.`RefType` = @RefType AND je.`RefTrId` = @RefTrId)";

            // The exclusion sits in the LEFT JOIN condition rather than WHERE. An account whose
            // only rows are excluded therefore still appears, with balance 0.
            SqlQuery = $@"
SELECT a.`Id` AS AccId, at.`ValueIncreaseBy`,
       CASE WHEN at.`ValueIncreaseBy` = 'Debit' THEN COALESCE(SUM(ab.`AccBalance`), 0) ELSE -COALESCE(SUM(ab.`AccBalance`), 0) END AS Balance
FROM `TblAccount` a
INNER JOIN `TblAccountTypes` at ON at.`Id` = a.`AccTypeId`
LEFT JOIN `TblAccountBalance` ab ON ab.`AccId` = a.`Id`{excludeClause}
WHERE a.`Id` IN @Ids AND a.`IsGroup` = 0
GROUP BY a.`Id`, at.`ValueIncreaseBy`;";
            return await this.GetDataListAsync<AccountDrCrBalance>(SqlQuery, new { Ids = accIds, RefType = excludeRefType, RefTrId = excludeRefTrId });
        }
        /// <summary>
        /// DATE() drops the time of day from VchDate, so a voucher late on the as-of day is still
        /// counted when asOfDate is at midnight.
        /// </summary>
        public async Task<decimal> GetBalanceAsOfAsync(int accId, DateTime asOfDate)
        {
            SqlQuery = "SELECT COALESCE(SUM(`AccBalance`), 0) FROM `TblAccountBalance` WHERE `AccId` = @AccId AND DATE(`VchDate`) <= @AsOfDate;";
            return await this.GetDataSingleAsync<decimal>(SqlQuery, new { AccId = accId, AsOfDate = asOfDate });
        }

        /// <summary>
        /// Builds a ledger for one account over a period. It computes the opening balance from
        /// earlier entries, fetches the period's lines, fills voucher numbers, then accumulates a
        /// running balance. An unknown id is treated as a leaf and yields 0 opening balance and no
        /// lines.
        /// </summary>
        public async Task<AccountLedgerResult> GetAccountLedgerAsync(int accId, DateTime fromDate, DateTime toDate, int? branchId = null, int? projectId = null)
        {
            SqlQuery = "SELECT `IsGroup` FROM `TblAccount` WHERE `Id` = @Id;";
            var isGroup = (await this.GetDataSingleAsync<bool?>(SqlQuery, new { Id = accId })) == true;

            // For a group account, aggregate the whole subtree instead of just the
            // account's own movements. The branch/project filters still apply.
            string accIdsFilter = isGroup ? @"IN (
    WITH RECURSIVE descendants AS (
        SELECT `Id` FROM `TblAccount` WHERE `ParentId` = @AccId
        UNION ALL
        SELECT c.`Id` FROM `TblAccount` c INNER JOIN descendants d ON c.`ParentId` = d.`Id`
    )
    SELECT `Id` FROM descendants
)" : "= @AccId";

            // The opening balance sums every row whose journal date falls before fromDate's day. A
            // null branch or project parameter makes that filter match every entry.
            SqlQuery = $@"
SELECT COALESCE(SUM(ab.`AccBalance`), 0)
FROM `TblAccountBalance` ab
INNER JOIN `TblJournalEntry` je ON ab.`TrId` = je.`Id`
WHERE ab.`AccId` {accIdsFilter} AND DATE(je.`TranDate`) < @FromDate
  AND (@BranchId IS NULL OR je.`BranchId` = @BranchId)
  AND (@ProjectId IS NULL OR je.`ProjectId` = @ProjectId);";
            var openingBalance = await this.GetDataSingleAsync<decimal>(SqlQuery, new { AccId = accId, FromDate = fromDate, BranchId = branchId, ProjectId = projectId });

            // Lines are ordered by date, then by entry id, so the running balance is stable for
            // same-day entries. AccName identifies which descendant a line belongs to when a group
            // is queried.
            SqlQuery = $@"
SELECT je.`TranDate`, je.`RefType`, je.`RefTrId`, je.`Narration`, je.`DrAmount`, je.`CrAmount`,
       ab.`AccBalance` AS SignedDelta, a.`AccName`, b.`Name` AS BranchName
FROM `TblAccountBalance` ab
INNER JOIN `TblJournalEntry` je ON ab.`TrId` = je.`Id`
INNER JOIN `TblAccount` a ON ab.`AccId` = a.`Id`
LEFT JOIN `TblBranch` b ON je.`BranchId` = b.`Id`
WHERE ab.`AccId` {accIdsFilter}
  AND je.`TranDate` >= @FromDate AND DATE(je.`TranDate`) <= @ToDate
  AND (@BranchId IS NULL OR je.`BranchId` = @BranchId)
  AND (@ProjectId IS NULL OR je.`ProjectId` = @ProjectId)
ORDER BY je.`TranDate` ASC, je.`Id` ASC;";
            var lines = (await this.GetDataListAsync<AccountLedgerLine>(SqlQuery, new { AccId = accId, FromDate = fromDate, ToDate = toDate, BranchId = branchId, ProjectId = projectId })).ToList();

            // Voucher numbers are filled in before the running balance, and the caller receives
            // them with the lines.
            await ResolveFullVchNosAsync(lines);

            // Each line carries the balance after its own delta. With opening 100 and deltas +50
            // and -30 the lines show 150 and 120, and the closing balance is 120. With no lines,
            // closing equals opening.
            decimal running = openingBalance;
            foreach (var line in lines)
            {
                running += line.SignedDelta;
                line.RunningBalance = running;
            }

            return new AccountLedgerResult
            {
                OpeningBalance = openingBalance,
                ClosingBalance = running,
                Lines = lines
            };
        }

        /// <summary>
        /// Fills FullVchNo on ledger lines from the source document table named by each line's
        /// RefType. It runs one query per RefType present. Lines with a null or unlisted RefType,
        /// or whose document id is not found, keep their existing FullVchNo.
        /// </summary>
        private async Task ResolveFullVchNosAsync(List<AccountLedgerLine> lines)
        {
            var refTypeToTable = new Dictionary<string, string>
            {
                ["Invoice"] = "TblInvoiceMaster", ["Bill"] = "TblBillMaster", ["CreditNote"] = "TblCreditNoteMaster",
                ["VendorCredit"] = "TblVendorCreditMaster", ["CustomerPayment"] = "TblCustomerPaymentMaster",
                ["GroupReceipt"] = "TblGroupReceiptMaster", ["VendorPayment"] = "TblVendorPaymentMaster",
                ["Estimate"] = "TblEstimateMaster", ["SalesOrder"] = "TblSalesOrderMaster", ["PurchaseOrder"] = "TblPurchaseOrderMaster",
                ["GoodsReceipt"] = "TblGoodsReceiptMaster", ["DeliveryNote"] = "TblDeliveryNoteMaster",
                ["FundTransfer"] = "TblFundTransfer", ["BankDeposit"] = "TblBankDeposit", ["PDCReceipt"] = "TblPDCReceipt",
                ["PDCPayment"] = "TblPDCPayment", ["Expense"] = "TblExpense", ["JournalVoucher"] = "TblJournalVoucherMaster",
                ["CustomerOpeningBalance"] = "TblCustomerOpeningBalance", ["VendorOpeningBalance"] = "TblVendorOpeningBalance",
                ["CustomerCreditRefund"] = "TblCustomerCreditRefund", ["VendorCreditRefund"] = "TblVendorCreditRefund",
                ["InventoryAdjustment"] = "TblInventoryAdjustment", ["InventoryUsage"] = "TblInventoryUsage",
                ["InventoryRequest"] = "TblInventoryRequest", ["StockTransfer"] = "TblStockTransfer", ["BuildAssembly"] = "TblBuildAssembly"
            };

            // Table names come only from the fixed dictionary above before being placed in the SQL
            // text.
            foreach (var group in lines.GroupBy(l => l.RefType))
            {
                if (group.Key == null || !refTypeToTable.TryGetValue(group.Key, out var table))
                    continue;

                // The same document often produces several lines, so each id is queried once.
                var ids = group.Select(l => l.RefTrId).Distinct().ToList();
                SqlQuery = $"SELECT `Id`, `FullVchNo` FROM `{table}` WHERE `Id` IN @Ids;";
                var map = (await this.GetDataListAsync<(int Id, string FullVchNo)>(SqlQuery, new { Ids = ids }))
                          .ToDictionary(x => x.Id, x => x.FullVchNo);

                foreach (var line in group)
                {
                    if (map.TryGetValue(line.RefTrId, out var fullVchNo))
                        line.FullVchNo = fullVchNo;
                }
            }
        }

        /// <summary>
        /// Produces an .xlsx byte array of the ledger. Row 1 holds the title, row 2 the period, row
        /// 4 the opening balance and row 6 the headers. Lines start at row 7, and the closing
        /// balance goes on the row after the last line, so three lines fill rows 7 to 9 and the
        /// closing balance sits on row 10.
        /// </summary>
        public async Task<byte[]> ExportLedgerToExcelAsync(int accId, DateTime fromDate, DateTime toDate, int? branchId, int? projectId)
        {
            var ledger = await GetAccountLedgerAsync(accId, fromDate, toDate, branchId, projectId);

            SqlQuery = "SELECT `AccNumber`, `AccName` FROM `TblAccount` WHERE `Id` = @Id;";
            // The account number and name are read separately because the ledger result carries no
            // account header.
            var account = await this.GetDataSingleAsync<(string AccNumber, string AccName)>(SqlQuery, new { Id = accId });

            using var workbook = new ClosedXML.Excel.XLWorkbook();
            var sheet = workbook.Worksheets.Add("Ledger");

            sheet.Cell(1, 1).Value = $"{account.AccNumber} - {account.AccName}";
            sheet.Cell(1, 1).Style.Font.Bold = true;
            sheet.Cell(1, 1).Style.Font.FontSize = 14;
            sheet.Cell(2, 1).Value = $"Period: {fromDate:dd-MMM-yyyy} to {toDate:dd-MMM-yyyy}";
            sheet.Cell(2, 1).Style.Font.FontColor = ClosedXML.Excel.XLColor.Gray;

            sheet.Cell(4, 1).Value = "Opening Balance";
            sheet.Cell(4, 2).Value = ledger.OpeningBalance;
            sheet.Cell(4, 1).Style.Font.Bold = true;
            sheet.Cell(4, 2).Style.NumberFormat.Format = "#,##0.00";

            string[] headers = { "Date", "Branch", "Voucher No.", "Type", "Narration", "Debit", "Credit", "Balance" };
            int headerRow = 6;
            for (int i = 0; i < headers.Length; i++)
            {
                var cell = sheet.Cell(headerRow, i + 1);
                cell.Value = headers[i];
                cell.Style.Font.Bold = true;
                cell.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromHtml("#1A1A1A");
                cell.Style.Font.FontColor = ClosedXML.Excel.XLColor.White;
            }

            int row = headerRow + 1;
            foreach (var line in ledger.Lines)
            {
                sheet.Cell(row, 1).Value = line.TranDate;
                sheet.Cell(row, 1).Style.DateFormat.Format = "dd-MMM-yyyy";
                sheet.Cell(row, 2).Value = line.BranchName;
                sheet.Cell(row, 3).Value = line.FullVchNo;
                sheet.Cell(row, 4).Value = line.RefType;
                sheet.Cell(row, 5).Value = line.Narration;
                // A debit or credit cell stays empty unless the amount is positive, so each line
                // normally shows only one side.
                sheet.Cell(row, 6).Value = line.DrAmount > 0 ? line.DrAmount : (decimal?)null;
                sheet.Cell(row, 7).Value = line.CrAmount > 0 ? line.CrAmount : (decimal?)null;
                sheet.Cell(row, 8).Value = line.RunningBalance;
                sheet.Range(row, 6, row, 8).Style.NumberFormat.Format = "#,##0.00";
                row++;
            }

            sheet.Cell(row, 5).Value = "Closing Balance";
            sheet.Cell(row, 5).Style.Font.Bold = true;
            sheet.Cell(row, 8).Value = ledger.ClosingBalance;
            sheet.Cell(row, 8).Style.Font.Bold = true;
            sheet.Cell(row, 8).Style.NumberFormat.Format = "#,##0.00";

            sheet.Row(headerRow).Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Center;
            sheet.Columns().AdjustToContents();
            // Freezing through the header row keeps the title, opening balance and column names
            // visible while scrolling.
            sheet.SheetView.FreezeRows(headerRow);

            // Saving to memory lets the caller return or store the bytes without a temporary file.
            using var stream = new MemoryStream();
            workbook.SaveAs(stream);
            return stream.ToArray();
        }

        /// <summary>
        /// Checks and normalizes a single account in place. It trims number and name, sets
        /// FullPathName to "name [type name]", and sets AccountLevel to 1 or to the parent's level
        /// plus one. The parent must be a group of the same type. The method throws on any invalid
        /// input and otherwise returns true.
        /// </summary>
        public async Task<bool> ValidateAndOptimizeModelAsync(Account model)
        {
            if (model == null)
                throw new Exception("Invalid Data Model!!!");

            if (model.AccTypeId < 1)
                throw new Exception("Invalid Account Type!!!");

            model.AccNumber = model.AccNumber?.Trim();
            model.AccName = model.AccName?.Trim();

            if (string.IsNullOrEmpty(model.AccNumber))
                throw new Exception("Invalid Account Number!!!");
            if (string.IsNullOrEmpty(model.AccName))
                throw new Exception("Invalid Account Name!!!");

            model.FullPathName = string.Empty;

            //getting account type name
            var accType = await GetAccountTypeByIdAsync(model.AccTypeId);

            if (accType == null)
                throw new Exception("Invalid Account Type!!!");

            model.FullPathName = model.AccName + " [" + accType.TypeName + "]";
            model.AccountLevel = 1;
            // A ParentId of 0 or less means a top-level account, so level 1 stands.
            if (model.ParentId > 0)
            {
                //find parent account
                var account = await GetByIdAsync(model.ParentId);
                if (account == null || !account.IsGroup)
                    throw new Exception("Invalid Parent Group!!!");

                model.AccountLevel = account.AccountLevel + 1;

                // The mismatch message uses the parent's type name, loaded by GetByIdAsync through
                // its type join.
                if (account.AccTypeId != model.AccTypeId)
                    throw new Exception("Account under group: " + account.AccName + " must be type: " + account.accountType?.TypeName);
            }
            return true;
        }

        /// <summary>
        /// Listing only active accounts is not supported here; this always throws
        /// NotSupportedException.
        /// </summary>
        public Task<IEnumerable<Account>> GetActiveAsync()
        {
            throw new NotSupportedException();
        }

        // Turns a submitted string into null when it is empty or whitespace.
        internal static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    }
}
