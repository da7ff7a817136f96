using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using FiscalApp.Lib.Repositories.CustomerRepo;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Lib.Repositories.VendorRepo;
using FiscalApp.Models;
using FiscalApp.Models.CustomerModels;
using FiscalApp.Models.VendorModels;
using FiscalMigrationTool.Config;
using Microsoft.Data.SqlClient;
using MySqlConnector;

namespace FiscalMigrationTool.OpeningBalances
{
    /// <summary>
    /// Reads customer and vendor balances from the OLD app's account ledger as of a closing
    /// date and posts them as opening balances into the NEW app.
    ///
    /// Old side: TblAccountLedgerBook rows with Active = 1, summed per client over the
    /// default AccRec (customers) / AccPay (vendors) accounts up to the closing date. That
    /// per-client sum is compared with TblAccountBalance, the old app's balance cache; the
    /// cache figure is only shown where it differs, and the ledger figure is what gets
    /// posted. The account's own ledger total is returned as a first check.
    ///
    /// New side: old client ids are mapped through MigrationIdMap (EntityType 'Client');
    /// parties that were not migrated are reported, not posted. Existing opening balances
    /// are updated in place by the repositories instead of adding a second one.
    /// </summary>
    public class ClientOpeningBalanceMigrator
    {
        private readonly MigrationProfile _profile;

        public ClientOpeningBalanceMigrator(MigrationProfile profile)
        {
            _profile = profile;
        }

        /// <summary>Reads both sides and builds the table the operator reviews.</summary>
        public async Task<ClientBalanceSnapshot> ReadAsync(DateTime closingDate, bool customers, bool vendors)
        {
            // The time of day is dropped. The queries compare CAST(VchDate AS DATE) <= this date,
            // so the whole closing day is included.
            var snap = new ClientBalanceSnapshot { ClosingDate = closingDate.Date };

            await using (var oldCn = new SqlConnection(_profile.BuildOldConnectionString()))
            {
                await oldCn.OpenAsync();

                // The accounts that ARE the customer and vendor balances in the old app.
                var defaults = (await oldCn.QueryAsync<(string TypeName, long DefAccId)>(
                    "SELECT TypeName, CAST(DefAccId AS BIGINT) FROM TblPreference_DefaultAccounts WHERE CompanyId = @CompanyId AND TypeName IN ('AccRec', 'AccPay')",
                    new { CompanyId = _profile.SourceCompanyId }))
                    .ToDictionary(r => r.TypeName, r => r.DefAccId, StringComparer.OrdinalIgnoreCase);

                // A missing default account gives 0, which the checks below reject. ToDictionary
                // throws if the company has two rows with the same TypeName, ignoring case.
                snap.ReceivableAccId = defaults.GetValueOrDefault("AccRec");
                snap.PayableAccId = defaults.GetValueOrDefault("AccPay");

                if (customers)
                {
                    if (snap.ReceivableAccId <= 0)
                        throw new InvalidOperationException(
                            "The old app has no default Accounts Receivable account (AccRec) for this company.");
                    snap.ReceivableAccountTotal = await ReadOldBalancesAsync(
                        oldCn, snap, snap.ReceivableAccId, isCustomer: true);
                }

                if (vendors)
                {
                    if (snap.PayableAccId <= 0)
                        throw new InvalidOperationException(
                            "The old app has no default Accounts Payable account (AccPay) for this company.");
                    snap.PayableAccountTotal = await ReadOldBalancesAsync(
                        oldCn, snap, snap.PayableAccId, isCustomer: false);
                }
            }

            // New-side mapping (client id map + opening balance table) and what's out there.
            await using (var newCn = new MySqlConnection(_profile.BuildNewConnectionString()))
            {
                await newCn.OpenAsync();

                var mapperExists = await newCn.ExecuteScalarAsync<long>(@"
                SELECT COUNT(*) FROM information_schema.tables
                WHERE table_schema = DATABASE() AND LOWER(table_name) = 'migrationidmap'") > 0;
                // Without the map table the map is empty and every row is reported as not
                // migrated. int.Parse throws on a non-numeric NewId, and a repeated OldId throws
                // in ToDictionary.
                var map = mapperExists
                    ? (await newCn.QueryAsync<(string OldId, string NewId)>(
                        "SELECT OldId, NewId FROM MigrationIdMap WHERE EntityType = 'Client'"))
                        .ToDictionary(r => r.OldId, r => int.Parse(r.NewId))
                    : new Dictionary<string, int>();

                // ToDictionary throws if one customer has more than one active (Status = 1)
                // opening balance. The same holds for vendors below.
                var existingCustomer = (await newCn.QueryAsync<(int CustomerId, decimal Amount)>(
                    "SELECT CustomerId, Amount FROM TblCustomerOpeningBalance WHERE Status = 1"))
                    .ToDictionary(r => r.CustomerId, r => r.Amount);
                var existingVendor = (await newCn.QueryAsync<(int VendorId, decimal Amount)>(
                    "SELECT VendorId, Amount FROM TblVendorOpeningBalance WHERE Status = 1"))
                    .ToDictionary(r => r.VendorId, r => r.Amount);

                foreach (var x in snap.Rows)
                {
                    // The map is keyed by the old id as a string.
                    if (map.TryGetValue(x.OldClientId.ToString(), out var newId))
                    {
                        x.NewClientId = newId;
                        if ((x.IsCustomer ? existingCustomer : existingVendor).TryGetValue(newId, out var ob))
                            x.ExistingOpeningBalance = ob;
                    }

                    // ??= keeps a problem already set while reading the old side. Only unmapped
                    // rows with no problem get this message.
                    x.Problem ??= x.NewClientId is null
                        ? "Not migrated yet — run the \"Customers and vendors\" stage first"
                        : null;
                }

                // Existing balances on migrated parties that the old ledger doesn't show —
                // they are not touched here, but the team should know they're there.
                var migratedNewIds = map.Values.ToHashSet();
                // The pair carries IsCustomer. A party whose ledger row is only on the vendor side
                // still has its customer opening balance reported, and the reverse also holds.
                var withBalance = snap.Rows
                    .Where(r => r.NewClientId is not null)
                    .Select(r => (r.NewClientId!.Value, r.IsCustomer))
                    .ToHashSet();

                var parties = await newCn.QueryAsync<(int Id, string ClientName)>(
                    "SELECT Id, ClientName FROM TblClient");
                // Parties missing from TblClient are shown as "#id".
                var partyName = parties.ToDictionary(r => r.Id, r => r.ClientName);

                if (customers)
                    foreach (var (key, amt) in existingCustomer
                        .Where(e => migratedNewIds.Contains(e.Key) && !withBalance.Contains((e.Key, true))))
                        snap.ExistingWithoutOldBalance.Add(
                            (partyName.GetValueOrDefault(key, $"#{key}"), true, amt));

                if (vendors)
                    foreach (var (key, amt) in existingVendor
                        .Where(e => migratedNewIds.Contains(e.Key) && !withBalance.Contains((e.Key, false))))
                        snap.ExistingWithoutOldBalance.Add(
                            (partyName.GetValueOrDefault(key, $"#{key}"), false, amt));
            }

            return snap;
        }

        private async Task<decimal> ReadOldBalancesAsync(SqlConnection oldCn, ClientBalanceSnapshot snap,
            long accId, bool isCustomer)
        {
            // The INNER JOIN drops ledger lines whose ClientId has no TblClients row. The
            // per-client rows can therefore add up to less than the account total returned below.
            var p = new { CompanyId = _profile.SourceCompanyId, AccId = accId, AsOf = snap.ClosingDate };

            // Per-client sum straight over the ledger, up to the closing date.
            var rows = await oldCn.QueryAsync<OldRow>(@"
            SELECT c.Id AS ClientId, c.ClientCode, c.ClientName, c.[Type] AS Type,
                   SUM(ISNULL(l.DrAmount, 0)) AS Dr, SUM(ISNULL(l.CrAmount, 0)) AS Cr
            FROM TblAccountLedgerBook l
            INNER JOIN TblClients c ON c.Id = l.ClientId
            WHERE l.CompanyId = @CompanyId AND l.Active = 1 AND l.ParentAccountId = @AccId
              AND CAST(l.VchDate AS DATE) <= @AsOf
            GROUP BY c.Id, c.ClientCode, c.ClientName, c.[Type]", p);

            Dictionary<long, decimal> cache;
            try
            {
                // The old app's balance cache, per client.
                cache = (await oldCn.QueryAsync<(long ClientId, decimal Bal)>(@"
                SELECT CAST(m.ClientId AS BIGINT), SUM(ISNULL(b.DrBalance, 0)) - SUM(ISNULL(b.CrBalance, 0))
                FROM TblAccountBalance b
                INNER JOIN TblTranMas m ON m.TrId = b.TrId
                WHERE b.CompanyId = @CompanyId AND b.AccId = @AccId AND CAST(b.VchDate AS DATE) <= @AsOf
                  AND m.ClientId IS NOT NULL
                GROUP BY m.ClientId", p)).ToDictionary(r => r.ClientId, r => r.Bal);
            }
            catch (SqlException)
            {
                // With the cache empty, no cache figure is shown, and rows that are zero in the
                // ledger are then skipped.
                cache = new Dictionary<long, decimal>(); // cache table absent / columns not there
            }

            foreach (var r in rows)
            {
                // Both kinds come out positive when the balance runs the usual way: customers are
                // Dr − Cr, vendors Cr − Dr. Dr 1,200 and Cr 200 gives a customer 1,000 but a
                // vendor −1,000.
                var ledgerBalance = Math.Round(isCustomer ? r.Dr - r.Cr : r.Cr - r.Dr, 4);
                // The cache query already returns Dr − Cr, so only vendors are negated to match
                // the ledger sign.
                decimal? cacheBalance = cache.TryGetValue(r.ClientId, out var c)
                    ? Math.Round(isCustomer ? c : -c, 4) : null;

                // Net-zero balances aren't migrated.
                if (Math.Abs(ledgerBalance) < 0.005m && (cacheBalance is null || Math.Abs(cacheBalance.Value) < 0.005m))
                    continue;

                var type = (r.Type ?? "").Trim().ToUpperInvariant();
                var row = new ClientBalance
                {
                    OldClientId = r.ClientId,
                    ClientCode = r.ClientCode ?? "",
                    ClientName = r.ClientName ?? "",
                    OldType = type,
                    IsCustomer = isCustomer,
                    Balance = ledgerBalance,
                    CacheBalance = cacheBalance is not null && Math.Abs(cacheBalance.Value - ledgerBalance) < 0.01m
                        ? null : cacheBalance
                };

                // The zero-ledger check comes first, so such a row gets that message even when its
                // type is also mismatched.
                if (Math.Abs(ledgerBalance) < 0.005m)
                    row.Problem = "Zero in the ledger, but the old balance cache shows a balance — check in the old app";
                else if (isCustomer && type == "V")
                    row.Problem = "Vendor with a receivable balance — enter it manually in FiscalApp";
                else if (!isCustomer && type == "C")
                    row.Problem = "Customer with a payable balance — enter it manually in FiscalApp";

                snap.Rows.Add(row);
            }

            // The balance of the account itself — a first check on the per-client figures.
            var total = await oldCn.ExecuteScalarAsync<decimal?>(@"
            SELECT SUM(ISNULL(DrAmount, 0)) - SUM(ISNULL(CrAmount, 0))
            FROM TblAccountLedgerBook
            WHERE CompanyId = @CompanyId AND Active = 1 AND ParentAccountId = @AccId
              AND CAST(VchDate AS DATE) <= @AsOf", p);

            // SUM over no rows is NULL, so an account with no lines gives 0. The sign follows the
            // same customer/vendor rule as the per-client figures.
            var raw = total ?? 0;
            return Math.Round(isCustomer ? raw : -raw, 4);
        }

        private sealed class OldRow
        {
            public long ClientId { get; set; }
            public string ClientCode { get; set; } = "";
            public string ClientName { get; set; } = "";
            public string? Type { get; set; }
            public decimal Dr { get; set; }
            public decimal Cr { get; set; }
        }

        // ── New app ──────────────────────────────────────────────────────────────

        /// <summary>
        /// Whether the new company is wired for opening balances — the opening balance
        /// equity account and the AR/AP default accounts on TblPreference. Returns null
        /// when everything needed is set, otherwise a message naming what's missing.
        /// </summary>
        public async Task<string?> CheckNewCompanyAsync(bool customers, bool vendors)
        {
            await using var cn = new MySqlConnector.MySqlConnection(_profile.BuildNewConnectionString());
            await cn.OpenAsync();

            // With no Id = 1 row every field is null, so every account is reported missing.
            var pref = await cn.QuerySingleOrDefaultAsync<(long? AccIdReceivable, long? AccIdPayable, long? AccIdOpeningBalanceEquity)>(
                "SELECT AccIdReceivable, AccIdPayable, AccIdOpeningBalanceEquity FROM TblPreference WHERE Id = 1");

            var missing = new List<string>();
            if (customers && (pref.AccIdReceivable ?? 0) == 0) missing.Add("Accounts Receivable");
            if (vendors && (pref.AccIdPayable ?? 0) == 0) missing.Add("Accounts Payable");
            // The equity account is required whether customers, vendors or both are chosen.
            if ((pref.AccIdOpeningBalanceEquity ?? 0) == 0) missing.Add("Opening Balance Equity");

            return missing.Count == 0
                ? null
                : "Set the default " + string.Join(", ", missing) + " account(s) in FiscalApp Preferences first.";
        }

        /// <summary>
        /// Posts the migrated balances into the new app, one opening balance per
        /// customer/vendor on the given branch. Parties already carrying an opening balance
        /// are updated in place (the repos report that back as Updated).
        /// </summary>
        public async Task PostAsync(IEnumerable<ClientBalance> rows, DateTime closingDate,
            DateTime openingDate, int branchId, Func<ClientBalance, bool>? onDone = null)
        {
            var tenant = new TenantContext
            {
                ConnectionString = _profile.BuildNewConnectionString(),
                AuthenticatedUserId = _profile.FiscalAppUserId
            };
            RequestIdentity.AuthenticatedUserId = _profile.FiscalAppUserId;
            var customerRepo = new CustomerOpeningBalanceRepository(tenant);
            var vendorRepo = new VendorOpeningBalanceRepository(tenant);

            var note = $"Migrated from old Fiscal: closing balance on {closingDate:dd-MMM-yyyy}";

            foreach (var r in rows)
            {
                try
                {
                    OpeningBalanceUpsertResult result;
                    // NewClientId!.Value throws for an unmapped row. That lands in the catch below
                    // and is recorded as an error on the row. Amounts go in at the base currency
                    // with rate 1, dated on the opening date without its time.
                    if (r.IsCustomer)
                    {
                        result = await customerRepo.UpsertFromImportAsync(new CustomerOpeningBalanceMaster
                        {
                            VchDateTime = openingDate.Date,
                            BranchId = branchId,
                            CustomerId = r.NewClientId!.Value,
                            CurrencyId = _profile.BaseCurrencyId,
                            ExchangeRate = 1m,
                            Amount = r.Balance,
                            Note = note,
                            UserIdAdd = _profile.FiscalAppUserId
                        });
                    }
                    else
                    {
                        result = await vendorRepo.UpsertFromImportAsync(new VendorOpeningBalanceMaster
                        {
                            VchDateTime = openingDate.Date,
                            BranchId = branchId,
                            VendorId = r.NewClientId!.Value,
                            CurrencyId = _profile.BaseCurrencyId,
                            ExchangeRate = 1m,
                            Amount = r.Balance,
                            Note = note,
                            UserIdAdd = _profile.FiscalAppUserId
                        });
                    }
                    r.PostedVchNo = result.FullVchNo;
                    // Any action other than Created or Updated is shown as Unchanged.
                    r.PostResult = result.Action switch
                    {
                        OpeningBalanceImportAction.Created => "Created",
                        OpeningBalanceImportAction.Updated => $"Updated (was {result.PreviousAmount:N2})",
                        _ => "Unchanged"
                    };
                }
                catch (Exception ex)
                {
                    // A failure is recorded on its own row, and posting goes on with the next one.
                    r.PostResult = "ERROR: " + ex.Message;
                }

                // A callback returning false stops the loop. Rows already posted stay posted.
                if (onDone is not null && !onDone(r))
                    break;
            }
        }
    }
}
