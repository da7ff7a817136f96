/*
 * Builds group-level party reports by loading every client with its group, where a missing group
 * becomes id 0 named "(No Group)", then folding per-party results from the receivables or payables
 * report repositories into one row per group or per member. An optional GroupId narrows every
 * report, and Side picks which repository feeds the single-sided reports. The sales, purchase and
 * group statement reports query the document and journal tables directly instead. Every public
 * method returns an empty list before any query when branchIds is empty. SqlQuery is a field
 * inherited from MasterBase, so each query string is assigned to it just before its call.
 */
using Dapper;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Lib.Repositories.ReportRepo.PayablesReportRepo;
using FiscalApp.Lib.Repositories.ReportRepo.ReceivablesReportRepo;
using FiscalApp.Models.ReportModels;

namespace FiscalApp.Lib.Repositories.ReportRepo.GroupReportRepo;

public class GroupReportRepository : MasterBase, IGroupReportRepository
{
    /// <summary>
    /// Interpolated into the trade query so the fallback group name there matches the literal used
    /// when loading members.
    /// </summary>
    private const string NoGroupName = "(No Group)";
    private static readonly int[] SalesInvoiceStatuses = { 2, 5 };
    private static readonly int[] ReturnCreditNoteStatuses = { 2, 3, 4 };
    private static readonly int[] PurchaseBillStatuses = { 2 };
    private static readonly int[] ReturnVendorCreditStatuses = { 2, 3, 4 };

    private readonly IReceivablesReportRepository _receivables;
    private readonly IPayablesReportRepository _payables;

    public GroupReportRepository(
        ITenantContext tenantContext,
        IReceivablesReportRepository receivables,
        IPayablesReportRepository payables)
        : base(tenantContext)
    {
        _receivables = receivables;
        _payables = payables;
    }

    /// <summary>
    /// One client with its group; GroupId 0 and GroupName "(No Group)" stand for an ungrouped
    /// client. PartyType is "Vendor" only for TypeCode "V"; any other code, including empty, counts
    /// as Customer.
    /// </summary>
    private class Member
    {
        public int PartyId { get; set; }
        public string PartyName { get; set; }
        public string PartyCode { get; set; }
        public int GroupId { get; set; }
        public string GroupName { get; set; } = "";
        public string TypeCode { get; set; } = "";
        public string PartyType => TypeCode == "V" ? "Vendor" : "Customer";
    }

    /// <summary>
    /// Loads every client with no branch filter and keys the rows by PartyId; ToDictionary throws
    /// if a PartyId repeats. Party rows whose id is not in this map are skipped by every report
    /// that uses it.
    /// </summary>
    private async Task<Dictionary<int, Member>> GetMembersAsync()
    {
        SqlQuery = @"
SELECT c.`Id` AS PartyId, c.`ClientName` AS PartyName, c.`ClientCode` AS PartyCode, c.`TypeCode`,
       COALESCE(c.`ClientGroupId`, 0) AS GroupId, COALESCE(g.`Name`, '(No Group)') AS GroupName
FROM `TblClient` c
LEFT JOIN `TblClientGroup` g ON g.`Id` = c.`ClientGroupId`;";
        var list = await GetDataListAsync<Member>(SqlQuery);
        return list.ToDictionary(m => m.PartyId);
    }

    /// <summary>
    /// With no GroupId every member passes; GroupId 0 selects the ungrouped clients, because
    /// GroupId was coalesced to 0 when loaded.
    /// </summary>
    private static bool InGroup(Member m, GroupReportFilter filter) =>
        !filter.GroupId.HasValue || m.GroupId == filter.GroupId.Value;

    /// <summary>
    /// Carries only the dates, branches and aging interval; GroupId and Side are not passed, so the
    /// party repositories return every party and the group filter is applied here afterwards.
    /// </summary>
    private static PartyReportFilter ToPartyFilter(GroupReportFilter f) => new()
    {
        FromDate = f.FromDate,
        ToDate = f.ToDate,
        AsOfDate = f.AsOfDate,
        BranchIds = f.BranchIds,
        AgingInterval = f.AgingInterval,
    };

    /// <summary>
    /// Any Side other than Payable falls back to the receivables repository.
    /// </summary>
    private IPartyBalanceReports SideRepo(GroupReportSide side) =>
        side == GroupReportSide.Payable ? _payables : _receivables;

    public async Task<List<GroupMemberBalanceRow>> GetMemberBalancesAsync(GroupReportFilter filter, List<int> branchIds)
    {
        if (!branchIds.Any())
        {
            return new List<GroupMemberBalanceRow>();
        }

        var members = await GetMembersAsync();
        return await GetMemberBalancesAsync(filter, branchIds, members);
    }

    /// <summary>
    /// Takes an already loaded member map so GetGroupBalancesAsync can reuse one load for both the
    /// balances and its member counts.
    /// </summary>
    private async Task<List<GroupMemberBalanceRow>> GetMemberBalancesAsync(
        GroupReportFilter filter,
        List<int> branchIds,
        Dictionary<int, Member> members)
    {
        var partyFilter = ToPartyFilter(filter);
        var customers = await _receivables.GetPartyBalancesAsync(partyFilter, branchIds);
        var vendors = await _payables.GetPartyBalancesAsync(partyFilter, branchIds);

        var rows = new Dictionary<int, GroupMemberBalanceRow>();
        // Creates a party's row on first use and returns the same row after that, so one party
        // found in both the customer and the vendor lists ends up in a single row; it returns null
        // for unknown parties or parties outside the filtered group.
        GroupMemberBalanceRow? Row(int partyId)
        {
            if (!members.TryGetValue(partyId, out var m) || !InGroup(m, filter))
            {
                return null;
            }
            if (!rows.TryGetValue(partyId, out var row))
            {
                row = new GroupMemberBalanceRow
                {
                    GroupId = m.GroupId,
                    GroupName = m.GroupName,
                    PartyId = m.PartyId,
                    PartyName = m.PartyName,
                    PartyCode = m.PartyCode,
                    PartyType = m.PartyType,
                };
                rows[partyId] = row;
            }
            return row;
        }

        foreach (var c in customers)
        {
            var row = Row(c.PartyId);
            if (row != null)
            {
                // Example: a client with a customer net balance of 500 and a vendor net balance of
                // 200 gets Receivable 500 and Payable 200, then Net 300 below.
                row.Receivable += c.NetBalance;
            }
        }
        foreach (var v in vendors)
        {
            var row = Row(v.PartyId);
            if (row != null)
            {
                row.Payable += v.NetBalance;
            }
        }
        foreach (var r in rows.Values)
        {
            r.Net = r.Receivable - r.Payable;
        }

        // Drops parties with nothing on either side; a party whose two sides cancel to a Net of 0
        // is kept. Ordering on the bool puts false first, so the "(No Group)" rows come last.
        return rows.Values
            .Where(r => r.Receivable != 0 || r.Payable != 0)
            .OrderBy(r => r.GroupId == 0)
            .ThenBy(r => r.GroupName)
            .ThenBy(r => r.PartyName)
            .ToList();
    }

    public async Task<List<GroupBalanceRow>> GetGroupBalancesAsync(GroupReportFilter filter, List<int> branchIds)
    {
        if (!branchIds.Any())
        {
            return new List<GroupBalanceRow>();
        }

        var members = await GetMembersAsync();
        // The member map is loaded once, so the balance rows and the counts below come from the
        // same set of members.
        var charged = await GetMemberBalancesAsync(filter, branchIds, members);
        // Counts come from every member in the group, not only those with a balance, so a group
        // with no balances still appears with zero amounts.
        var groups = members.Values
            .Where(m => InGroup(m, filter))
            .GroupBy(m => m.GroupId)
            .ToDictionary(g => g.Key, g => new GroupBalanceRow
            {
                GroupId = g.Key,
                GroupName = g.First().GroupName,
                CustomerCount = g.Count(m => m.TypeCode != "V"),
                VendorCount = g.Count(m => m.TypeCode == "V"),
            });

        foreach (var c in charged)
        {
            // The indexer cannot miss: each charged row came from the same member map and the same
            // InGroup filter that built these groups.
            var row = groups[c.GroupId];
            row.Receivable += c.Receivable;
            row.Payable += c.Payable;
        }
        foreach (var row in groups.Values)
        {
            row.Net = row.Receivable - row.Payable;
        }

        return groups.Values
            .OrderBy(r => r.GroupId == 0)
            .ThenBy(r => r.GroupName)
            .ToList();
    }

    public async Task<List<OutstandingStatementRow>> GetOutstandingStatementAsync(GroupReportFilter filter, List<int> branchIds)
    {
        if (!branchIds.Any())
        {
            return new List<OutstandingStatementRow>();
        }

        // Stays null when no group is chosen; with a group that has no members, an empty list is
        // passed instead.
        List<int>? partyIds = null;
        if (filter.GroupId.HasValue)
        {
            var members = await GetMembersAsync();
            partyIds = members.Values.Where(m => InGroup(m, filter)).Select(m => m.PartyId).ToList();
        }

        var rows = await SideRepo(filter.Side).GetOutstandingStatementAsync(
            ToPartyFilter(filter), branchIds, partyIds);

        // Within each group the Seq index keeps the order the side repository returned, while
        // groups are sorted by name with ungrouped rows last.
        return rows
            .Select((r, i) => (Row: r, Seq: i))
            .OrderBy(x => x.Row.GroupId == 0)
            .ThenBy(x => x.Row.GroupName)
            .ThenBy(x => x.Seq)
            .Select(x => x.Row)
            .ToList();
    }

    public async Task<List<GroupAgingRow>> GetAgingSummaryAsync(GroupReportFilter filter, List<int> branchIds)
    {
        if (!branchIds.Any())
        {
            return new List<GroupAgingRow>();
        }

        var members = await GetMembersAsync();
        var partyRows = await SideRepo(filter.Side).GetAgingSummaryAsync(ToPartyFilter(filter), branchIds);

        var groups = new Dictionary<int, GroupAgingRow>();
        foreach (var p in partyRows)
        {
            if (!members.TryGetValue(p.PartyId, out var m) || !InGroup(m, filter))
            {
                continue;
            }
            if (!groups.TryGetValue(m.GroupId, out var g))
            {
                g = new GroupAgingRow { GroupId = m.GroupId, GroupName = m.GroupName };
                groups[m.GroupId] = g;
            }
            // Each surviving party row adds its buckets to its group; MemberCount counts party
            // rows, so it equals distinct parties only if the side repository returns one row per
            // party.
            g.Current += p.Current;
            g.Bucket1 += p.Bucket1;
            g.Bucket2 += p.Bucket2;
            g.Bucket3 += p.Bucket3;
            g.Bucket4 += p.Bucket4;
            g.Total += p.Total;
            g.MemberCount++;
        }

        // Sorted by Total, largest first, with no special place for the ungrouped row, unlike the
        // other group reports.
        return groups.Values.OrderByDescending(r => r.Total).ToList();
    }

    public async Task<List<GroupBalanceSummaryRow>> GetBalanceSummaryAsync(GroupReportFilter filter, List<int> branchIds)
    {
        if (!branchIds.Any())
        {
            return new List<GroupBalanceSummaryRow>();
        }

        var members = await GetMembersAsync();
        var partyRows = await SideRepo(filter.Side).GetPartyBalanceSummaryAsync(ToPartyFilter(filter), branchIds);

        var groups = new Dictionary<int, GroupBalanceSummaryRow>();
        foreach (var p in partyRows)
        {
            if (!members.TryGetValue(p.PartyId, out var m) || !InGroup(m, filter))
            {
                continue;
            }
            if (!groups.TryGetValue(m.GroupId, out var g))
            {
                g = new GroupBalanceSummaryRow { GroupId = m.GroupId, GroupName = m.GroupName };
                groups[m.GroupId] = g;
            }
            // The four amounts are plain sums of the party figures, with no sign netting at group
            // level.
            g.OpeningBalance += p.OpeningBalance;
            g.Charged += p.Charged;
            g.Settled += p.Settled;
            g.ClosingBalance += p.ClosingBalance;
        }

        return groups.Values.OrderBy(r => r.GroupId == 0).ThenBy(r => r.GroupName).ToList();
    }

    public async Task<List<GroupTrialBalanceRow>> GetTrialBalanceAsync(GroupReportFilter filter, List<int> branchIds)
    {
        if (!branchIds.Any())
        {
            return new List<GroupTrialBalanceRow>();
        }

        var members = await GetMembersAsync();
        var partyFilter = ToPartyFilter(filter);
        var customers = await _receivables.GetTrialBalanceAsync(partyFilter, branchIds);
        var vendors = await _payables.GetTrialBalanceAsync(partyFilter, branchIds);

        // Opening debit and credit are kept as one signed net figure per group; the tuple is a
        // value type, so each update is written back into the dictionary.
        var groups = new Dictionary<int, (string Name, decimal NetOpDr, decimal Dr, decimal Cr)>();

        void Accumulate(IEnumerable<PartyTrialBalanceRow> rows)
        {
            foreach (var p in rows)
            {
                if (!members.TryGetValue(p.PartyId, out var m) || !InGroup(m, filter))
                {
                    continue;
                }
                var cur = groups.TryGetValue(m.GroupId, out var existing)
                    ? existing
                    : (Name: m.GroupName, NetOpDr: 0m, Dr: 0m, Cr: 0m);
                groups[m.GroupId] = (cur.Name,
                    cur.NetOpDr + p.OpeningDebit - p.OpeningCredit,
                    cur.Dr + p.Debit,
                    cur.Cr + p.Credit);
            }
        }

        // Customer and vendor rows add into the same group totals, so a group's debits and credits
        // mix both sides.
        Accumulate(customers);
        Accumulate(vendors);

        return groups.Select(kv =>
        {
            var (name, netOpDr, dr, cr) = kv.Value;
            // Example: opening debit 300 and opening credit 500 give netOpDr -200, shown as
            // OpeningCredit 200; with Dr 1000 and Cr 600 the closing figure is 200, shown as
            // ClosingDebit 200 and ClosingCredit 0.
            var closing = netOpDr + dr - cr;
            return new GroupTrialBalanceRow
            {
                GroupId = kv.Key,
                GroupName = name,
                OpeningDebit = netOpDr > 0 ? netOpDr : 0,
                OpeningCredit = netOpDr < 0 ? -netOpDr : 0,
                Debit = dr,
                Credit = cr,
                ClosingDebit = closing > 0 ? closing : 0,
                ClosingCredit = closing < 0 ? -closing : 0,
            };
        })
        .OrderBy(r => r.GroupId == 0)
        .ThenBy(r => r.GroupName)
        .ToList();
    }

    public async Task<List<GroupOpeningBalanceRow>> GetOpeningBalancesAsync(GroupReportFilter filter, List<int> branchIds)
    {
        if (!branchIds.Any())
        {
            return new List<GroupOpeningBalanceRow>();
        }

        var members = await GetMembersAsync();
        var partyFilter = ToPartyFilter(filter);
        var customers = await _receivables.GetOpeningBalancesAsync(partyFilter, branchIds);
        var vendors = await _payables.GetOpeningBalancesAsync(partyFilter, branchIds);

        // One output row per opening-balance document, not per group; the party's group and type
        // are added from the member map.
        var rows = new List<GroupOpeningBalanceRow>();
        void Add(IEnumerable<OpeningBalanceRow> source)
        {
            foreach (var r in source)
            {
                if (!members.TryGetValue(r.PartyId, out var m) || !InGroup(m, filter))
                {
                    continue;
                }
                rows.Add(new GroupOpeningBalanceRow
                {
                    OpeningBalanceId = r.OpeningBalanceId,
                    FullVchNo = r.FullVchNo,
                    VchDateTime = r.VchDateTime,
                    PartyId = r.PartyId,
                    PartyName = r.PartyName,
                    PartyCode = r.PartyCode,
                    BranchName = r.BranchName,
                    CurrencyCode = r.CurrencyCode,
                    ExchangeRate = r.ExchangeRate,
                    OriginalAmount = r.OriginalAmount,
                    Amount = r.Amount,
                    Paid = r.Paid,
                    Balance = r.Balance,
                    StatusText = r.StatusText,
                    Note = r.Note,
                    GroupId = m.GroupId,
                    GroupName = m.GroupName,
                    PartyType = m.PartyType,
                });
            }
        }

        Add(customers);
        Add(vendors);

        // Within a group, the PartyType string puts "Customer" before "Vendor", then rows are
        // sorted by party name.
        return rows
            .OrderBy(r => r.GroupId == 0)
            .ThenBy(r => r.GroupName)
            .ThenBy(r => r.PartyType)
            .ThenBy(r => r.PartyName)
            .ToList();
    }

    /// <summary>
    /// Sales use the invoice table and the credit-note table as returns, keyed by CustomerId.
    /// </summary>
    public Task<List<SalesByGroupRow>> GetSalesByGroupAsync(GroupReportFilter filter, List<int> branchIds) =>
        GetTradeByGroupAsync(filter, branchIds, "TblInvoiceMaster", SalesInvoiceStatuses,
            "TblCreditNoteMaster", ReturnCreditNoteStatuses, "CustomerId");

    /// <summary>
    /// Purchases reuse the same row shape, with bills as documents and vendor credits as returns,
    /// keyed by VendorId.
    /// </summary>
    public Task<List<SalesByGroupRow>> GetPurchasesByGroupAsync(GroupReportFilter filter, List<int> branchIds) =>
        GetTradeByGroupAsync(filter, branchIds, "TblBillMaster", PurchaseBillStatuses,
            "TblVendorCreditMaster", ReturnVendorCreditStatuses, "VendorId");

    private async Task<List<SalesByGroupRow>> GetTradeByGroupAsync(
        GroupReportFilter filter,
        List<int> branchIds,
        string docTable,
        int[] docStatuses,
        string returnTable,
        int[] returnStatuses,
        string partyColumn)
    {
        if (!branchIds.Any())
        {
            return new List<SalesByGroupRow>();
        }

        // Table and column names are interpolated from the fixed strings passed in by the two
        // public callers, while filter values are bound as parameters. Amounts are multiplied by
        // ExchangeRate before summing, and a null @GroupId lets every group through.
        string Query(string table, string amounts) => $@"
SELECT COALESCE(c.`ClientGroupId`, 0) AS GroupId, COALESCE(g.`Name`, '{NoGroupName}') AS GroupName, {amounts}
FROM `{table}` m
INNER JOIN `TblClient` c ON c.`Id` = m.`{partyColumn}`
LEFT JOIN `TblClientGroup` g ON g.`Id` = c.`ClientGroupId`
WHERE m.`Status` IN @Statuses
  AND m.`BranchId` IN @BranchIds
  AND m.`VchDateTime` >= @FromDate AND m.`VchDateTime` < @ToDateExclusive
  AND (@GroupId IS NULL OR COALESCE(c.`ClientGroupId`, 0) = @GroupId)
GROUP BY COALESCE(c.`ClientGroupId`, 0), g.`Name`;";

        // ToDate's whole day is included by comparing against the following midnight, and both
        // query calls build their parameters here with only the statuses differing.
        object Param(int[] statuses) => new
        {
            Statuses = statuses,
            BranchIds = branchIds,
            FromDate = filter.FromDate.Date,
            ToDateExclusive = filter.ToDate.Date.AddDays(1),
            filter.GroupId,
        };

        var docs = await GetDataListAsync<SalesByGroupRow>(Query(docTable, @"
       COUNT(*) AS InvoiceCount,
       SUM(m.`TotalTaxableAmount` * m.`ExchangeRate`) AS Sales,
       SUM(m.`TotalTaxAmount` * m.`ExchangeRate`) AS Tax,
       SUM(m.`TotalAmountWithTax` * m.`ExchangeRate`) AS SalesWithTax"), Param(docStatuses));

        var returns = await GetDataListAsync<SalesByGroupRow>(Query(returnTable, @"
       SUM(m.`TotalTaxableAmount` * m.`ExchangeRate`) AS Returns"), Param(returnStatuses));

        // Each group appears once in the documents query because it groups by the coalesced group
        // id.
        var groups = docs.ToDictionary(r => r.GroupId);
        foreach (var r in returns)
        {
            if (groups.TryGetValue(r.GroupId, out var row))
            {
                row.Returns = r.Returns;
            }
            else
            {
                // A group with returns but no documents still gets a row, with zero sales and a
                // negative net.
                groups[r.GroupId] = new SalesByGroupRow
                {
                    GroupId = r.GroupId,
                    GroupName = r.GroupName,
                    Returns = r.Returns,
                };
            }
        }

        foreach (var row in groups.Values)
        {
            // Returns carry only the taxable amount, so they come off Sales, the pre-tax figure,
            // not SalesWithTax.
            row.NetSales = row.Sales - row.Returns;
        }
        var totalNet = groups.Values.Sum(r => r.NetSales);
        foreach (var row in groups.Values)
        {
            // Example: NetSales 250 out of a total of 1000 gives 25.00; when the total is 0, every
            // share is 0 to avoid dividing by zero.
            row.SharePercent = totalNet != 0 ? Math.Round(row.NetSales / totalNet * 100, 2) : 0;
        }

        return groups.Values.OrderByDescending(r => r.NetSales).ThenBy(r => r.GroupName).ToList();
    }

    public async Task<List<GroupLedgerRow>> GetStatementAsync(GroupReportFilter filter, List<int> branchIds)
    {
        // Needs a GroupId, because the journal query filters on one group; without a group the
        // method returns an empty list.
        if (!branchIds.Any() || !filter.GroupId.HasValue)
        {
            return new List<GroupLedgerRow>();
        }

        var param = new
        {
            GroupId = filter.GroupId,
            BranchIds = branchIds,
            FromDate = filter.FromDate.Date,
            ToDateExclusive = filter.ToDate.Date.AddDays(1),
        };
        // Shared by the opening query and the period query so both use the same joins and filters,
        // including the ShowCancelled clause. Entries on both the receivable and payable accounts
        // from the TblPreference row with Id 1 are included, so customer and vendor postings net
        // into one balance.
        var scope = $@"
FROM `TblJournalEntry` je
INNER JOIN `TblPreference` pref ON pref.`Id` = 1
INNER JOIN `TblClient` c ON c.`Id` = je.`ClientId`
LEFT JOIN `TblBranch` b ON b.`Id` = je.`BranchId`
WHERE je.`AccId` IN (pref.`AccIdReceivable`, pref.`AccIdPayable`)
  AND COALESCE(c.`ClientGroupId`, 0) = @GroupId
  AND je.`BranchId` IN @BranchIds{JournalDocumentNumbers.CancelledFilter(filter.ShowCancelled, "je")}";

        SqlQuery = $@"
SELECT COALESCE(SUM(je.`DrAmount` - je.`CrAmount`), 0)
{scope}
  AND je.`TranDate` < @FromDate;";
        // The opening balance is debit minus credit for every matching entry dated before
        // FromDate; COALESCE turns "no entries" into 0.
        var opening = await GetDataSingleAsync<decimal>(SqlQuery, param);

        SqlQuery = $@"
SELECT je.`TranDate`, je.`RefType`, je.`RefTrId`, je.`Narration`, b.`Name` AS BranchName,
       c.`ClientName` AS PartyName, CASE c.`TypeCode` WHEN 'V' THEN 'Vendor' ELSE 'Customer' END AS PartyType,
       je.`DrAmount` AS Debit, je.`CrAmount` AS Credit,
       {JournalDocumentNumbers.Sql("je")} AS DocumentNo
{scope}
  AND je.`TranDate` >= @FromDate AND je.`TranDate` < @ToDateExclusive
ORDER BY {JournalDocumentNumbers.ChronologicalOrderSql("je")};";
        var rows = (await GetDataListAsync<GroupLedgerRow>(SqlQuery, param)).ToList();

        // A synthetic first row dated FromDate carries the opening balance.
        var result = new List<GroupLedgerRow>
        {
            new()
            {
                TranDate = filter.FromDate.Date,
                RefType = "Opening",
                DocumentNo = "Opening Balance",
                Balance = opening,
            },
        };
        // Example: an opening balance of 1000, then a debit of 200, gives 1200, and a later credit
        // of 500 gives 700; the rows therefore need the chronological order set in the query.
        var running = opening;
        foreach (var r in rows)
        {
            running += r.Debit - r.Credit;
            r.Balance = running;
            result.Add(r);
        }

        return result;
    }
}
