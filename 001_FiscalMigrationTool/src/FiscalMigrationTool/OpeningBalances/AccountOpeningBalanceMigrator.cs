/*
 * Reads one company's per-account closing balances from the old SQL Server database and posts them
 * as opening balances in the new MySQL database. ReadAsync builds an AccountBalanceSnapshot. It
 * nets debit and credit per account up to the closing date, cross-checks against the ledger book,
 * sorts each row into a group and flags problems, then maps each old account to its new account
 * through MigrationIdMap and finds any voucher an earlier run posted. PostAsync works from that
 * snapshot, so ReadAsync must run first; CheckNewCompanyAsync is an independent precheck.
 */
using Dapper;
using FiscalApp.Lib.Repositories.FinancialRepo;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models;
using FiscalApp.Models.TransModels.FinancialModels;
using FiscalMigrationTool.Config;
using Microsoft.Data.SqlClient;
using MySqlConnector;

namespace FiscalMigrationTool.OpeningBalances;


public class AccountOpeningBalanceMigrator
{
    /// <summary>
    /// Written as RefNumber on the posted voucher and used by ReadAsync to find an earlier run's
    /// voucher, so changing it stops older vouchers from being found and cancelled.
    /// </summary>
    public const string VoucherRef = "Migrated account balances";
    /// <summary>
    /// Old account type id sent to the NonPosting group; it is tested before every other group.
    /// </summary>
    private const int NonPostingType = 99;

    private static readonly HashSet<int> CustomerVendorTypes = new() { 1, 2 };
    private static readonly HashSet<int> ProfitAndLossTypes = new() { 5, 7, 9, 14, 15 };

    private readonly MigrationProfile _profile;

    public AccountOpeningBalanceMigrator(MigrationProfile profile)
    {
        _profile = profile;
    }


    public async Task<AccountBalanceSnapshot> ReadAsync(DateTime closingDate, bool includeProfitAndLoss)
    {
        var snap = new AccountBalanceSnapshot { ClosingDate = closingDate.Date, IncludeProfitAndLoss = includeProfitAndLoss };
        // Shared by the balance and ledger queries; both cast VchDate to DATE, so entries at any
        // time on the closing day are included.
        var args = new { CompanyId = _profile.SourceCompanyId, AsOf = closingDate.Date };


        await using var oldCn = new SqlConnection(_profile.BuildOldConnectionString());
        await oldCn.OpenAsync();

        // Keys compare case-insensitively; a type name with no row makes GetValueOrDefault return
        // 0 below.
        var defaults = (await oldCn.QueryAsync<(string TypeName, long DefAccId)>(
            """
            SELECT TypeName, CAST(DefAccId AS BIGINT) FROM TblPreference_DefaultAccounts
            WHERE CompanyId = @CompanyId AND TypeName IN ('AccRec', 'AccPay', 'Asset')
            """, new { CompanyId = _profile.SourceCompanyId }))
            .ToDictionary(r => r.TypeName, r => r.DefAccId, StringComparer.OrdinalIgnoreCase);

        // The default receivable and payable accounts count as customer/vendor even when their
        // type id is outside CustomerVendorTypes.
        var partyAccounts = new HashSet<long> { defaults.GetValueOrDefault("AccRec"), defaults.GetValueOrDefault("AccPay") };
        var stockAccount = defaults.GetValueOrDefault("Asset");


        // Only non-group rows dated on or before the closing day are summed; an account with no
        // TblAccountBalance rows never appears, whatever its ledger shows.
        var rows = await oldCn.QueryAsync<OldRow>(
            """
            SELECT CAST(a.Id AS BIGINT) AS AccId, a.AccNumber, a.AccName, a.AccTypeId, t.TypeName,
                   SUM(ISNULL(b.DrBalance, 0)) AS Dr, SUM(ISNULL(b.CrBalance, 0)) AS Cr
            FROM TblAccountBalance b
            INNER JOIN TblAccount a ON a.Id = b.AccId
            LEFT JOIN TblAccountTypes t ON t.Id = a.AccTypeId
            WHERE b.CompanyId = @CompanyId AND b.IsGroup = 0 AND CAST(b.VchDate AS DATE) <= @AsOf
            GROUP BY a.Id, a.AccNumber, a.AccName, a.AccTypeId, t.TypeName
            """, args, commandTimeout: 300);

        // The voucher ledger's own totals, for comparison — optional
        Dictionary<long, decimal> ledger;
        // A SqlException here leaves the ledger empty, so rows are kept or dropped on their own
        // net and no ledger difference is reported.
        try
        {
            ledger = (await oldCn.QueryAsync<(long AccId, decimal Net)>(
                """
                SELECT CAST(ParentAccountId AS BIGINT), SUM(ISNULL(DrAmount, 0)) - SUM(ISNULL(CrAmount, 0))
                FROM TblAccountLedgerBook
                WHERE CompanyId = @CompanyId AND Active = 1 AND CAST(VchDate AS DATE) <= @AsOf
                GROUP BY ParentAccountId
                """, args, commandTimeout: 300)).ToDictionary(r => r.AccId, r => r.Net);
        }
        catch (SqlException)
        {
            ledger = new Dictionary<long, decimal>();
        }


        foreach (var r in rows)
        {
            // Positive means a debit balance, for example Dr 500 and Cr 120 give 380.
            var net = Math.Round(r.Dr - r.Cr, 4);
            decimal? ledgerNet = ledger.TryGetValue(r.AccId, out var l) ? Math.Round(l, 4) : null;
            // A row is dropped only when both nets are below 0.0005; net 0 with ledger 12.5 is
            // kept.
            if (Math.Abs(net) < 0.0005m && (ledgerNet == null || Math.Abs(ledgerNet.Value) < 0.0005m))
                continue;

            // The first matching test wins; a type 99 account that is also the AccRec default
            // becomes NonPosting.
            var group = r.AccTypeId == NonPostingType ? AccountBalanceGroup.NonPosting
                : CustomerVendorTypes.Contains(r.AccTypeId) || partyAccounts.Contains(r.AccId) ? AccountBalanceGroup.CustomerVendor
                : r.AccId == stockAccount ? AccountBalanceGroup.Inventory
                : ProfitAndLossTypes.Contains(r.AccTypeId) ? AccountBalanceGroup.ProfitAndLoss
                : AccountBalanceGroup.General;

            // LedgerDrMinusCr is kept only when it differs from net by 0.01 or more. Income and
            // expense rows get a problem only when excluded; otherwise they can still receive the
            // zero-balance text.
            snap.Rows.Add(new AccountBalance
            {
                OldAccountId = r.AccId,
                AccNumber = r.AccNumber ?? "",
                AccName = r.AccName ?? "",
                AccTypeId = r.AccTypeId,
                TypeName = r.TypeName ?? $"Type {r.AccTypeId}",
                Group = group,
                DrMinusCr = net,
                LedgerDrMinusCr = ledgerNet is null || Math.Abs(ledgerNet.Value - net) < 0.01m ? null : ledgerNet,
                Problem = group switch
                {
                    AccountBalanceGroup.CustomerVendor => "Receivable / payable — comes from the customer and vendor opening balances",
                    AccountBalanceGroup.Inventory => "Stock account — comes from the opening stock",
                    AccountBalanceGroup.NonPosting => "Non-posting account in the old app",
                    AccountBalanceGroup.ProfitAndLoss when !includeProfitAndLoss => "Income / expense — left out (its net is in Opening Balance Equity)",
                    _ when Math.Abs(net) < 0.0005m => "Zero in the balance table, but the old ledger shows a balance — check in the old app",
                    _ => null
                }
            });
        }

        // The old connection stays open until the method returns; both are disposed then.
        await using var newCn = new MySqlConnection(_profile.BuildNewConnectionString());
        await newCn.OpenAsync();


        // Without a MigrationIdMap table the map is empty and every row gets the not-migrated
        // text; old ids are matched as strings and new ids parsed to int.
        var map = await newCn.ExecuteScalarAsync<long>(
            "SELECT COUNT(*) FROM information_schema.tables WHERE table_schema = DATABASE() AND LOWER(table_name) = 'migrationidmap'") > 0
            ? (await newCn.QueryAsync<(string OldId, string NewId)>("SELECT OldId, NewId FROM MigrationIdMap WHERE EntityType = 'Account'"))
                .ToDictionary(r => r.OldId, r => int.Parse(r.NewId))
            : new Dictionary<string, int>();

        var accounts = (await newCn.QueryAsync<NewAccount>(
            "SELECT Id, AccNumber, AccName, AccTypeId, IsGroup, IsActive FROM TblAccount")).ToDictionary(a => a.Id);
        // With no preferences row both ids are null, leaving EquityAccountId null, which PostAsync
        // rejects.
        var prefs = await newCn.QuerySingleOrDefaultAsync<(int? AccIdOpeningBalanceEquity, int? AccIdAsset)>(
            "SELECT AccIdOpeningBalanceEquity, AccIdAsset FROM TblPreference WHERE Id = 1");
        snap.EquityAccountId = prefs.AccIdOpeningBalanceEquity;
        if (prefs.AccIdOpeningBalanceEquity is int equityId && accounts.TryGetValue(equityId, out var equityAcc))
            snap.EquityAccount = $"{equityAcc.AccNumber} {equityAcc.AccName}";

        foreach (var r in snap.Rows)
        {
            // Rows that fail the lookup keep NewAccountId null and any earlier problem text.
            if (!map.TryGetValue(r.OldAccountId.ToString(), out var newId) || !accounts.TryGetValue(newId, out var newAcc))
            {
                r.Problem ??= "Not migrated yet — run the \"Accounts\" stage first";
                continue;
            }
            r.NewAccountId = newId;
            r.NewAccount = $"{newAcc.AccNumber} {newAcc.AccName}";

            // ??= keeps a problem set in the first loop; the target-account checks apply in this
            // order, and inactivity is flagged only after all the others pass.
            r.Problem ??= newAcc.IsGroup ? "The FiscalApp account is a group — move the balance to one of its accounts by hand"
                : CustomerVendorTypes.Contains(newAcc.AccTypeId) ? "The FiscalApp account is a receivable / payable — use customer / vendor opening balances"
                : newId == prefs.AccIdOpeningBalanceEquity ? "This is Opening Balance Equity — the voucher's balancing line goes there"
                : newId == prefs.AccIdAsset ? "The FiscalApp stock account — comes from the opening stock"
                : newAcc.IsActive ? null
                : "The FiscalApp account is inactive — activate it first";
        }


        // When several posted vouchers carry the reference, ORDER BY Id DESC picks the newest.
        var existing = await newCn.QueryFirstOrDefaultAsync<ExistingVoucherRow>(
            """
            SELECT Id, FullVchNo, VchDateTime FROM TblJournalVoucherMaster
            WHERE RefNumber = @Ref AND Status = @Posted ORDER BY Id DESC LIMIT 1
            """, new { Ref = VoucherRef, Posted = 2 });
        if (existing is not null)
            snap.ExistingVoucher = (existing.Id, existing.FullVchNo, existing.VchDateTime);

        return snap;
    }

    /// <summary>
    /// Dapper fills these by the column aliases in the balance query.
    /// </summary>
    private sealed class OldRow
    {
        public long AccId { get; set; }
        public string? AccNumber { get; set; }
        public string? AccName { get; set; }
        public int AccTypeId { get; set; }
        public string? TypeName { get; set; }
        public decimal Dr { get; set; }
        public decimal Cr { get; set; }
    }

    /// <summary>
    /// Newest posted voucher with VoucherRef, copied into snap.ExistingVoucher.
    /// </summary>
    private sealed class ExistingVoucherRow 
    {
        public int Id { get; set; }
        public string FullVchNo { get; set; } = "";
        public DateTime VchDateTime { get; set; }
    }

    /// <summary>
    /// Target account fields used to name the account and to set its problem text.
    /// </summary>
    private sealed class NewAccount 
    {
        public int Id { get; set; }
        public string AccNumber { get; set; } = "";
        public string AccName { get; set; } = "";
        public int AccTypeId { get; set; }
        public bool IsGroup { get; set; }
        public bool IsActive { get; set; }
    }


    /// <summary>
    /// A missing preferences row yields a null scalar and the same message as a zero id.
    /// </summary>
    public async Task<string?> CheckNewCompanyAsync()
    {
        await using var cn = new MySqlConnection(_profile.BuildNewConnectionString());
        await cn.OpenAsync();
        var equity = await cn.ExecuteScalarAsync<long?>("SELECT AccIdOpeningBalanceEquity FROM TblPreference WHERE Id = 1");
        return equity is null or 0 ? "Set the default Opening Balance Equity account in FiscalApp Preferences first." : null;
    }

    /// <summary>
    /// Posts the ready balances as one posted journal voucher on the opening date, balanced against Opening Balance
    /// Equity, through FiscalApp's own JournalVoucherRepository. A voucher an earlier run posted is cancelled first
    /// (FiscalApp has no editing a posted voucher). Returns the new voucher's number.
    /// </summary>
    public async Task<string> PostAsync(AccountBalanceSnapshot snap, DateTime openingDate, int branchId, bool replaceExisting)
    {
        // Every check that can throw runs before the earlier voucher is cancelled, so a refused
        // post leaves it posted.
        if (snap.EquityAccountId == null) throw new InvalidOperationException("Opening Balance Equity is not set in FiscalApp Preferences.");
        // .Value throws if any ready row lacks NewAccountId.
        var details = snap.Ready.Where(r => r.DrMinusCr != 0m).Select(r => new JournalVoucherDetail
        {
            AccId = r.NewAccountId!.Value,
            DrAmount = r.Debit,
            CrAmount = r.Credit,
            Narration = VoucherRef
        }).ToList();
        if (details.Count == 0) throw new InvalidOperationException("There is no balance to post.");

        // A positive amount is debited to equity, a negative one credited; for example -1500
        // becomes CrAmount 1500.
        var balancing = snap.BalancingAmount;
        if (balancing != 0m)
            details.Add(new JournalVoucherDetail
            {
                AccId = snap.EquityAccountId.Value,
                DrAmount = balancing > 0 ? balancing : 0,
                CrAmount = balancing < 0 ? -balancing : 0,
                Narration = "Balancing amount"
            });

        var tenant = new TenantContext
        {
            ConnectionString = _profile.BuildNewConnectionString(),
            // Postings are signed as the FiscalApp user configured for the migration.
            AuthenticatedUserId = _profile.FiscalAppUserId
        };
        RequestIdentity.AuthenticatedUserId = _profile.FiscalAppUserId;
        var journals = new JournalVoucherRepository(tenant);

        // Without replaceExisting an earlier posted voucher blocks the run; with it, the old
        // voucher is cancelled before AddAsync, so a failing add leaves neither posted.
        if (snap.ExistingVoucher is { } existing)
        {
            if (!replaceExisting)
                throw new InvalidOperationException($"Journal voucher {existing.VchNo} from an earlier run is still posted.");
            await journals.CancelAsync(existing.Id, "Replaced by a new run of the migration tool", _profile.FiscalAppUserId);
        }

        // Lines are numbered from 1 in list order, so the balancing line, when present, comes
        // last; the returned number is read from the master after AddAsync.
        var journal = new JournalVoucherMaster
        {
            VchDateTime = openingDate.Date,
            BranchId = branchId,
            CurrencyId = _profile.BaseCurrencyId,
            ExchangeRate = 1m,
            Status = JournalVoucherStatus.Posted,
            RefNumber = VoucherRef,
            Narration = $"Migrated from old Fiscal: closing balances on {snap.ClosingDate:dd-MMM-yyyy}",
            UserIdAdd = _profile.FiscalAppUserId,
            Details = details.Select((l, i) => { l.LineNo = i + 1; return l; }).ToList()
        };
        await journals.AddAsync(journal);
        return journal.FullVchNo;
    }
}
