/*
 * Builds receivable or payable reports from one code path, taking every table name, column, status
 * value and label from the abstract Side object so the same SQL text serves either ledger.
 * GetOpenItemsAsync is the core: it unions documents and opening balances with what is still
 * unpaid at a date, and aging, outstanding statements, party balances, the balance summary and the
 * dashboard totals all start from its rows. Unused credits come from GetCreditRowsAsync and
 * per-document settlement splits from GetSettlementsAsync. The ledger, trial balance and
 * debit/credit reports instead total journal lines posted to the control account named in
 * TblPreference, and the cheque reports share one SELECT. Each method assigns the inherited
 * SqlQuery just before passing it to the data call, so a query must be built and run before the
 * next one is composed on the same instance.
 */
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models.ReportModels;

namespace FiscalApp.Lib.Repositories.ReportRepo;

/// <summary>
/// Party Balance &amp; Aging reports. The receivable side and the payable side
/// are the same code over different tables, so the differences are injected by the small
/// <c>CustomerBalanceRepository</c>/<c>VendorBalanceRepository</c> subclasses.
///
/// Every figure is in base currency (foreign amounts × <c>ExchangeRate</c>, the rate fixed on
/// the document).
/// </summary>
public abstract class PartyBalanceReportRepository : MasterBase
{
    protected PartyBalanceReportRepository(ITenantContext tenantContext) : base(tenantContext) { }

    /// <summary>
    /// Read on every SQL build for the document, opening, payment, credit, refund and cheque
    /// tables, the party column, status values and labels. ControlAccountIsDebit decides the sign
    /// of every running balance and picks "Customer" or "Vendor" for statement rows.
    /// </summary>
    protected abstract PartySide Side { get; }

    /// <summary>DocType given to opening balance rows in the open-item list.</summary>
    private const string OpeningBalanceDocType = "Opening Balance";

    /// <summary>Confirmed payments against row <c>x</c>, up to the as-of date.</summary>
    private string PaidBeforeAsOf(string detailColumn) => $@"
COALESCE((SELECT SUM(d.`PayAmount`)
          FROM `{Side.PaymentDetailTable}` d
          INNER JOIN `{Side.PaymentMasterTable}` p ON p.`Id` = d.`PaymentId`
          WHERE d.`{detailColumn}` = x.`Id` AND p.`Status` = {Side.PaymentConfirmedStatus} AND p.`VchDateTime` < @AsOfExclusive), 0)";

    /// <summary>
    /// Returns an extra AND condition made by joining alias directly onto Side.OpenDocFilter, so
    /// that text must begin with a column the alias can prefix. With no filter the empty string
    /// leaves the WHERE clause unchanged. Pass "x." for an aliased table and "" where the inner
    /// SELECT has no alias, as the balance summary does.
    /// </summary>
    private string DocFilter(string alias)
        => string.IsNullOrEmpty(Side.OpenDocFilter) ? "" : " AND " + alias + Side.OpenDocFilter;

    // -------------------------------------------------------------------
    // Open items — every debit document and opening balance
    // carrying what is still owed
    // -------------------------------------------------------------------
    protected async Task<List<OpenItemRow>> GetOpenItemsAsync(DateTime asOf, List<int> branchIds, int? partyId, bool includeAdvances = false)
    {
        // No branch means no row can pass the branch filter, so the method returns an empty list
        // without running the query.
        if (!branchIds.Any()) return new List<OpenItemRow>();

        // Both halves of the UNION take what is still owed in document currency (face value minus
        // PaidBeforeAsOf, which sums confirmed payment lines dated before @AsOfExclusive against
        // the outer row x) and convert it with the row's own ExchangeRate. Example: an invoice of
        // 1,000 at rate 3.75 with 400 paid gives Amount 3,750 and Balance 2,250. The outer filter
        // keeps balances above 0.004 so rounding residues count as settled, and negative opening
        // balances (advances) pass only when IncludeAdvances is 1. The 'Opening Balance' literal
        // must match OpeningBalanceDocType, which later code compares against.
        SqlQuery = $@"
SELECT * FROM (
    SELECT '{Side.DocLabel}' AS DocType, x.`Id` AS DocId, x.`FullVchNo`, x.`VchDateTime`,
           COALESCE(x.`DueDate`, DATE(x.`VchDateTime`)) AS DueDate,
           x.`{Side.PartyColumn}` AS PartyId, c.`ClientName` AS PartyName, c.`ClientCode` AS PartyCode, b.`Name` AS BranchName,
           x.`TotalAmountWithTax` * x.`ExchangeRate` AS Amount,
           (x.`TotalAmountWithTax` - {PaidBeforeAsOf(Side.PaymentDetailDocColumn)}) * x.`ExchangeRate` AS Balance,
           x.`ExchangeRate`, x.`RefNumber`
    FROM `{Side.DocTable}` x
    INNER JOIN `TblClient` c ON c.`Id` = x.`{Side.PartyColumn}`
    INNER JOIN `TblBranch` b ON b.`Id` = x.`BranchId`
    WHERE x.`Status` IN @DocStatuses{DocFilter("x.")}
      AND x.`BranchId` IN @BranchIds
      AND x.`VchDateTime` < @AsOfExclusive
      AND (@PartyId IS NULL OR x.`{Side.PartyColumn}` = @PartyId)

    UNION ALL

    SELECT 'Opening Balance' AS DocType, x.`Id` AS DocId, x.`FullVchNo`, x.`VchDateTime`,
           DATE(x.`VchDateTime`) AS DueDate,
           x.`{Side.PartyColumn}` AS PartyId, c.`ClientName` AS PartyName, c.`ClientCode` AS PartyCode, b.`Name` AS BranchName,
           x.`Amount` * x.`ExchangeRate` AS Amount,
           (x.`Amount` - {PaidBeforeAsOf("OpeningBalanceId")}) * x.`ExchangeRate` AS Balance,
           x.`ExchangeRate`, NULL AS RefNumber
    FROM `{Side.OpeningTable}` x
    INNER JOIN `TblClient` c ON c.`Id` = x.`{Side.PartyColumn}`
    INNER JOIN `TblBranch` b ON b.`Id` = x.`BranchId`
    WHERE x.`Status` = {Side.OpeningActiveStatus}
      AND x.`BranchId` IN @BranchIds
      AND x.`VchDateTime` < @AsOfExclusive
      AND (@PartyId IS NULL OR x.`{Side.PartyColumn}` = @PartyId)
) items
WHERE items.`Balance` > 0.004
   OR (@IncludeAdvances = 1 AND items.`DocType` = 'Opening Balance' AND items.`Balance` < -0.004)
ORDER BY items.`PartyName`, items.`DueDate`, items.`VchDateTime`;";

        // AsOfExclusive is midnight after the as-of day, so everything dated on that day counts
        // whatever its time of day. Documents without a DueDate take their voucher day as due
        // date, and opening balances always do, so they age from the day they were posted.
        return (await GetDataListAsync<OpenItemRow>(SqlQuery, new
        {
            DocStatuses = Side.DocStatuses,
            BranchIds = branchIds,
            AsOfExclusive = asOf.Date.AddDays(1),
            PartyId = partyId,
            IncludeAdvances = includeAdvances
        })).ToList();
    }

    /// <summary>Total outstanding in base currency at the given date, for the dashboard KPI.</summary>
    public async Task<decimal> GetOutstandingTotalAsync(DateTime asOf, List<int> branchIds)
    {
        // includeAdvances stays false, so only positive balances are summed; advances and unused
        // credits do not lower this figure, unlike GetNetBalanceTotalAsync.
        var items = await GetOpenItemsAsync(asOf, branchIds, null);
        return items.Sum(i => i.Balance);
    }

    /// <summary>
    /// Net balance — open documents less unused advances and credits.
    /// </summary>
    public async Task<decimal> GetNetBalanceTotalAsync(DateTime asOf, List<int> branchIds)
    {
        // Delegates to the party-wise balance, so the total equals the sum of that report's
        // NetBalance column, with documents netted against advances and unused credits. Only
        // AsOfDate is set on the filter passed in.
        var parties = await GetPartyBalancesAsync(new PartyReportFilter { AsOfDate = asOf }, branchIds);
        return parties.Sum(r => r.NetBalance);
    }

    // -------------------------------------------------------------------
    // Opening balance register
    // -------------------------------------------------------------------
    public async Task<List<OpeningBalanceRow>> GetOpeningBalancesAsync(PartyReportFilter filter, List<int> branchIds)
    {
        if (!branchIds.Any()) return new List<OpeningBalanceRow>();

        // Lists every active opening balance dated up to the as-of day, settled or not. Paid
        // reuses PaidBeforeAsOf against the OpeningBalanceId column and is converted with the
        // entry's own rate, while OriginalAmount stays in the entry's currency shown by
        // CurrencyCode. The currency join is LEFT, so an entry without a currency still appears
        // with a null code.
        SqlQuery = $@"
SELECT x.`Id` AS OpeningBalanceId, x.`FullVchNo`, x.`VchDateTime`, x.`Note`,
       x.`{Side.PartyColumn}` AS PartyId, c.`ClientName` AS PartyName, c.`ClientCode` AS PartyCode, b.`Name` AS BranchName,
       cur.`Code` AS CurrencyCode, x.`ExchangeRate`,
       x.`Amount` AS OriginalAmount,
       x.`Amount` * x.`ExchangeRate` AS Amount,
       {PaidBeforeAsOf("OpeningBalanceId")} * x.`ExchangeRate` AS Paid
FROM `{Side.OpeningTable}` x
INNER JOIN `TblClient` c ON c.`Id` = x.`{Side.PartyColumn}`
INNER JOIN `TblBranch` b ON b.`Id` = x.`BranchId`
LEFT JOIN `TblCurrency` cur ON cur.`Id` = x.`CurrencyId`
WHERE x.`Status` = {Side.OpeningActiveStatus}
  AND x.`BranchId` IN @BranchIds
  AND x.`VchDateTime` < @AsOfExclusive
  AND (@PartyId IS NULL OR x.`{Side.PartyColumn}` = @PartyId)
ORDER BY c.`ClientName`, x.`VchDateTime`;";

        // The as-of day is widened to the following midnight, so payments dated later on that day
        // are counted as paid.
        var rows = (await GetDataListAsync<OpeningBalanceRow>(SqlQuery,
            new { BranchIds = branchIds, AsOfExclusive = filter.AsOfDate.Date.AddDays(1), filter.PartyId })).ToList();

        foreach (var r in rows)
        {
            // Amount and Paid are both already in base currency, so the remaining balance needs no
            // further conversion.
            r.Balance = r.Amount - r.Paid;
            // A tolerance of 0.004 treats sub-cent residues as zero. Example: Amount 1,000 with
            // Paid 0 gives Unpaid; Paid 1,000 leaves Balance 0 and gives Paid; Paid 400 leaves 600
            // and gives Partially Paid. Paid is tested first, so an entry with nothing paid reads
            // Unpaid even when its Amount is zero.
            r.StatusText = r.Paid <= 0.004m ? "Unpaid"
                         : r.Balance <= 0.004m ? "Paid"
                         : "Partially Paid";
        }
        return rows;
    }

    // -------------------------------------------------------------------
    // Aging — every open line placed in a bucket by days overdue
    // -------------------------------------------------------------------
    public async Task<List<OpenItemRow>> GetAgingDetailsAsync(PartyReportFilter filter, List<int> branchIds)
    {
        var items = await GetOpenItemsAsync(filter.AsOfDate, branchIds, filter.PartyId);
        // The interval is a divisor in the bucket formula, so it is clamped to at least 1; a zero
        // or negative setting becomes 1-day bands.
        var interval = Math.Max(1, filter.AgingInterval);
        var labels = BucketLabels(interval);

        foreach (var i in items)
        {
            // Days are counted from the due date, not the voucher date, and clamped at zero so
            // items not yet due fall into Current.
            i.DaysOverdue = Math.Max(0, (filter.AsOfDate.Date - i.DueDate.Date).Days);
            // Day 0 is Current, each interval-wide band after that is one bucket, and everything
            // beyond the third band lands in bucket 4. With interval 30: 1 to 30 days gives 1, 45
            // days gives 44/30 + 1 = 2, 90 days gives 3, and 200 days gives 7, capped to 4.
            i.Bucket = i.DaysOverdue == 0 ? 0 : Math.Min(4, (i.DaysOverdue - 1) / interval + 1);
            i.BucketLabel = labels[i.Bucket];
        }
        return items;
    }

    /// <summary>Five aging columns: Current, then AgingInterval-day bands, last one open-ended.</summary>
    public async Task<List<AgingSummaryRow>> GetAgingSummaryAsync(PartyReportFilter filter, List<int> branchIds)
    {
        // The detail rows already carry their buckets; they are grouped by party, and name and
        // code come from the first row because every row of a party joins the same client.
        // DocumentCount is the number of open lines.
        var details = await GetAgingDetailsAsync(filter, branchIds);
        return details.GroupBy(i => i.PartyId)
                      .Select(g =>
                      {
                          var row = new AgingSummaryRow
                          {
                              PartyId = g.Key,
                              PartyName = g.First().PartyName,
                              PartyCode = g.First().PartyCode,
                              DocumentCount = g.Count()
                          };
                          // Bucket values range only from 0 to 4, so the default arm collects
                          // bucket 4, the band past three intervals.
                          foreach (var i in g)
                              switch (i.Bucket)
                              {
                                  case 0: row.Current += i.Balance; break;
                                  case 1: row.Bucket1 += i.Balance; break;
                                  case 2: row.Bucket2 += i.Balance; break;
                                  case 3: row.Bucket3 += i.Balance; break;
                                  default: row.Bucket4 += i.Balance; break;
                              }
                          // Total is the sum of the five columns, the party's whole open balance,
                          // and drives the descending sort so the largest balances come first.
                          row.Total = row.Current + row.Bucket1 + row.Bucket2 + row.Bucket3 + row.Bucket4;
                          return row;
                      })
                      .OrderByDescending(r => r.Total)
                      .ToList();
    }

    /// <summary>
    /// Labels follow the same bands as the bucket formula, and index i is the label for bucket i,
    /// so the order must match. Example: interval 30 gives Current, 1-30 Days, 31-60 Days, 61-90
    /// Days and &gt; 90 Days.
    /// </summary>
    public static string[] BucketLabels(int interval) => new[]
    {
        "Current",
        $"1-{interval} Days",
        $"{interval + 1}-{interval * 2} Days",
        $"{interval * 2 + 1}-{interval * 3} Days",
        $"> {interval * 3} Days"
    };

    // -------------------------------------------------------------------
    // Outstanding statement
    // -------------------------------------------------------------------

    /// <summary>All parties; the overload taking <c>partyIds</c> narrows to a selection.</summary>
    public Task<List<OutstandingStatementRow>> GetOutstandingStatementAsync(PartyReportFilter filter, List<int> branchIds)
        => GetOutstandingStatementAsync(filter, branchIds, null);

    /// <summary>
    /// Every open document with <c>Paid</c> (settled against a document), <c>CreditApplied</c>
    /// (settled against an advance) and <c>WriteOff</c> (cut off), plus the unused advances —
    /// posted credit notes and unadjusted overpayments — so nothing that reduces the balance is
    /// left out.
    /// </summary>
    public async Task<List<OutstandingStatementRow>> GetOutstandingStatementAsync(
        PartyReportFilter filter, List<int> branchIds, IReadOnlyCollection<int>? partyIds)
    {
        // A null partyIds means every party, while an empty collection means none were chosen, so
        // it returns an empty result just as a missing branch list does.
        if (!branchIds.Any() || (partyIds != null && partyIds.Count == 0))
            return new List<OutstandingStatementRow>();

        // Time of day is dropped so age and overdue counts are whole days between calendar dates.
        var asOf = filter.AsOfDate.Date;
        var labels = BucketLabels(Math.Max(1, filter.AgingInterval));
        // The selection is built once as a set so pick checks each party quickly, and a null set
        // lets every party through. It is applied in memory on top of filter.PartyId, which the
        // SQL already uses.
        var wanted = partyIds == null ? null : new HashSet<int>(partyIds);
        bool pick(int partyId) => wanted == null || wanted.Contains(partyId);
        // The statement's party type follows the control account's normal side: a debit control
        // account labels rows Customer, a credit one Vendor.
        var partyType = Side.ControlAccountIsDebit ? "Customer" : "Vendor";

        // Advances are requested here so negative opening balances can be shown as credit rows
        // below.
        var items = (await GetOpenItemsAsync(asOf, branchIds, filter.PartyId, includeAdvances: true))
                    .Where(i => pick(i.PartyId)).ToList();
        // Only credits with something remaining are fetched, with no date range, so every unused
        // credit note and overpayment appears whenever it was issued. Settlement splits are then
        // fetched only for items with a positive balance, since advances have none to display.
        var credits = (await GetCreditRowsAsync(branchIds, filter.PartyId, null, null, unusedOnly: true))
                      .Where(c => pick(c.PartyId)).ToList();

        // Carry settled amounts back onto the document they belong to
        var settlements = await GetSettlementsAsync(items.Where(i => i.Balance > 0).ToList(), asOf);

        var rows = new List<OutstandingStatementRow>();

        foreach (var i in items)
        {
            var row = new OutstandingStatementRow
            {
                DocType = i.DocType,
                DocId = i.DocId,
                FullVchNo = i.FullVchNo,
                RefNumber = i.RefNumber,
                VchDateTime = i.VchDateTime,
                BranchName = i.BranchName,
                PartyId = i.PartyId,
                PartyName = i.PartyName,
                PartyCode = i.PartyCode,
                PartyType = partyType,
                AgeDays = Math.Max(0, (asOf - i.VchDateTime.Date).Days),
            };

            // A negative balance can come only from an opening balance, because the open-item
            // query admits negatives solely for that type when advances are requested.
            if (i.Balance < 0)
            {
                // A posted advance still carrying value
                row.IsCredit = true;
                row.DocType = "Advance";
                // Amount is negated to flip the sign of the advance's face value while Balance
                // stays negative, so summing Balance across a party's rows nets the advance
                // against its documents. Bucket -1 keeps it out of every aging column, and no
                // BucketLabel is set.
                row.Amount = -i.Amount;
                row.Balance = i.Balance;
                row.Bucket = -1;
                row.StatusText = "Unused Credit";
            }
            else
            {
                // A missing key yields the default triple of zeros, so a document with no
                // confirmed payments shows nothing settled. The key pairs an opening flag with the
                // id because document ids and opening-balance ids come from different tables and
                // may coincide.
                var (payAmount, creditApplied, writeOff) =
                    settlements.GetValueOrDefault((i.DocType == OpeningBalanceDocType, i.DocId));

                row.Amount = i.Amount;
                // Settlement amounts are in document currency, so each is converted with the
                // document's own rate to line up with Amount and Balance.
                row.Paid = payAmount * i.ExchangeRate;
                row.CreditApplied = creditApplied * i.ExchangeRate;
                row.WriteOff = writeOff * i.ExchangeRate;
                row.Balance = i.Balance;
                row.DueDate = i.DueDate.Date;
                row.DaysOverdue = Math.Max(0, (asOf - i.DueDate.Date).Days);
                // Same banding as GetAgingDetailsAsync, with the interval clamped to 1 again
                // because this path does not go through that method.
                row.Bucket = row.DaysOverdue == 0 ? 0
                    : Math.Min(4, (row.DaysOverdue - 1) / Math.Max(1, filter.AgingInterval) + 1);
                row.BucketLabel = labels[row.Bucket];
                // These rows still carry a positive balance, so any recorded settlement above the
                // 0.004 tolerance makes them Partially Paid rather than Paid.
                row.StatusText = row.Paid + row.CreditApplied + row.WriteOff > 0.004m ? "Partially Paid" : "Unpaid";
            }
            rows.Add(row);
        }

        // Unused credit notes and overpayments become credit rows. CreditApplied shows the part
        // already used, and Balance is the remaining amount negated so it offsets the party's
        // documents. A missing source date falls back to the as-of day for both the voucher date
        // and the age.
        foreach (var c in credits)
        {
            rows.Add(new OutstandingStatementRow
            {
                IsCredit = true,
                DocType = c.SourceTypeText,
                DocId = c.SourceTrId,
                CreditSourceType = c.SourceType,
                FullVchNo = c.SourceNo ?? "",
                VchDateTime = c.SourceDate ?? asOf,
                BranchName = c.BranchName,
                PartyId = c.PartyId,
                PartyName = c.PartyName,
                PartyCode = c.PartyCode,
                PartyType = partyType,
                Amount = c.Amount,
                CreditApplied = c.Used,
                Balance = -c.Remaining,
                AgeDays = Math.Max(0, (asOf - (c.SourceDate ?? asOf).Date).Days),
                Bucket = -1,
                StatusText = "Unused Credit"
            });
        }

        // Address, VAT number, contact and group fields are filled in for all listed parties with
        // one extra query before sorting.
        await AddPartyDetailsAsync(rows);

        // Sorting by PartyId after the name keeps two parties with the same name apart. IsCredit
        // orders false before true, so each party's documents come before its credits; documents
        // then run by due date and credits by voucher date.
        return rows.OrderBy(r => r.PartyName).ThenBy(r => r.PartyId).ThenBy(r => r.IsCredit)
                   .ThenBy(r => r.DueDate ?? r.VchDateTime).ThenBy(r => r.VchDateTime).ThenBy(r => r.FullVchNo)
                   .ToList();
    }

    /// <summary>
    /// For every open document, the total paid, the advance applied, and the write-off. A receipt
    /// may settle several documents — PayAmount on the detail row is what this one received, so a
    /// payment's credit target is spread across its detail rows in order.
    /// </summary>
    private async Task<Dictionary<(bool IsOpening, int Id), (decimal PayAmount, decimal CreditApplied, decimal WriteOff)>>
        GetSettlementsAsync(List<OpenItemRow> docs, DateTime asOf)
    {
        var result = new Dictionary<(bool IsOpening, int Id), (decimal PayAmount, decimal CreditApplied, decimal WriteOff)>();

        // Ids are split by table because documents and opening balances are matched on different
        // detail columns. When both lists are empty nothing is queried.
        var docIds = docs.Where(d => d.DocType != OpeningBalanceDocType).Select(d => d.DocId).Distinct().ToList();
        var openingIds = docs.Where(d => d.DocType == OpeningBalanceDocType).Select(d => d.DocId).Distinct().ToList();
        if (docIds.Count == 0 && openingIds.Count == 0) return result;

        // The subquery finds every payment that touches one of the wanted items, and the outer
        // query then returns all detail lines of those payments, including lines for other
        // documents. The payment's applied credit has to be spread across all of its lines in
        // order before any one document's share is known. DocDate comes from whichever of the
        // document or opening balance the line points to.
        SqlQuery = $@"
SELECT d.`Id` AS DetailId, d.`PaymentId`, d.`{Side.PaymentDetailDocColumn}` AS DocId, d.`OpeningBalanceId`,
       d.`PayAmount`, d.`WriteOffAmount`, p.`CreditApplied`,
       COALESCE(doc.`VchDateTime`, ob.`VchDateTime`) AS DocDate
FROM `{Side.PaymentDetailTable}` d
INNER JOIN `{Side.PaymentMasterTable}` p ON p.`Id` = d.`PaymentId`
LEFT JOIN `{Side.DocTable}` doc ON doc.`Id` = d.`{Side.PaymentDetailDocColumn}`
LEFT JOIN `{Side.OpeningTable}` ob ON ob.`Id` = d.`OpeningBalanceId`
WHERE p.`Status` = {Side.PaymentConfirmedStatus} AND p.`VchDateTime` < @AsOfExclusive
  AND d.`PaymentId` IN (
      SELECT d2.`PaymentId` FROM `{Side.PaymentDetailTable}` d2
      WHERE d2.`{Side.PaymentDetailDocColumn}` IN @DocIds OR d2.`OpeningBalanceId` IN @OpeningIds);";

        // Each id list is sent as a single 0 when empty, so its IN clause is never given an empty
        // list. AsOfExclusive adds a day without truncating, so asOf must already be a date; the
        // statement passes filter.AsOfDate.Date.
        var lines = await GetDataListAsync<SettlementLine>(SqlQuery,
            new
            {
                AsOfExclusive = asOf.AddDays(1),
                DocIds = docIds.Count > 0 ? docIds : new List<int> { 0 },
                OpeningIds = openingIds.Count > 0 ? openingIds : new List<int> { 0 }
            });

        // CreditApplied is read from the payment master, so every line in a group carries the same
        // value, and the first one is taken as the amount to spread.
        foreach (var payment in lines.GroupBy(l => l.PaymentId))
        {
            // Allocate oldest document first, drawing on the advance first
            var credit = payment.First().CreditApplied;
            // Lines are visited oldest document first, with DetailId breaking ties, so the credit
            // is used up in a repeatable order.
            foreach (var l in payment.OrderBy(l => l.DocDate).ThenBy(l => l.DetailId))
            {
                // The written-off part of a line is settled neither by money nor by credit, so
                // only the rest can draw on the credit.
                var cash = l.PayAmount - l.WriteOffAmount;
                // Example: with credit 150, an older line of PayAmount 100 and WriteOff 10 takes
                // 90 from credit (paid 0, credit 90, write-off 10), leaving 60; a newer line of
                // 200 takes the last 60 and records 140 as paid. Math.Max keeps a line whose
                // write-off exceeds its PayAmount from adding to the credit.
                var fromCredit = Math.Max(0m, Math.Min(cash, credit));
                credit -= fromCredit;

                // A line pointing at an opening balance is keyed by that id with the opening flag
                // set; otherwise the document id is used, or 0 when neither is present.
                var key = (isOpening: l.OpeningBalanceId != null, id: l.OpeningBalanceId ?? l.DocId ?? 0);
                var cur = result.GetValueOrDefault(key);
                // Amounts accumulate because one document can be settled by several payments. Keys
                // for other documents in the same payments are filled too, but the caller looks up
                // only its own items.
                result[key] = (cur.PayAmount + (cash - fromCredit), cur.CreditApplied + fromCredit, cur.WriteOff + l.WriteOffAmount);
            }
        }
        return result;
    }

    /// <summary>Reference and more-information fields for the detailed statement.</summary>
    private sealed class PartyDetails
    {
        /// <summary>
        /// Holds one client's row from AddPartyDetailsAsync; GroupId and GroupName are not null
        /// because the query gives 0 and (No Group) when the client has no group.
        /// </summary>
        public int PartyId { get; set; }
        public string? RegionalName { get; set; }
        public string? Address { get; set; }
        public string? VatRegNo { get; set; }
        public string? Phone { get; set; }
        public string? Email { get; set; }
        public string? Contact { get; set; }
        public int GroupId { get; set; }
        public string? GroupName { get; set; }
    }

    /// <summary>
    /// One payment detail line read by GetSettlementsAsync, with amounts in document currency.
    /// DocId and OpeningBalanceId are nullable because a line may point at a document or at an
    /// opening balance.
    /// </summary>
    private sealed class SettlementLine
    {
        public int DetailId { get; set; }
        public int PaymentId { get; set; }
        public int? DocId { get; set; }
        public int? OpeningBalanceId { get; set; }
        public decimal PayAmount { get; set; }
        public decimal WriteOffAmount { get; set; }
        public decimal CreditApplied { get; set; }
        public DateTime DocDate { get; set; }
    }

    /// <summary>
    /// One grouped total per party from the balance summary queries. IsOpening marks charges from
    /// the opening-balance table; the settlement query does not select it, so it stays false there.
    /// </summary>
    private sealed class PartyAmount
    {
        public int PartyId { get; set; }
        public string PartyName { get; set; } = default!;
        public string PartyCode { get; set; } = default!;
        public bool IsOpening { get; set; }
        public decimal Amount { get; set; }
    }

    private async Task AddPartyDetailsAsync(List<OutstandingStatementRow> rows)
    {
        // An empty list needs no lookup, and returning here avoids sending an empty id list to the
        // IN clause.
        if (rows.Count == 0) return;
        var partyIds = rows.Select(r => r.PartyId).Distinct().ToList();

        // Address prefers a trimmed, non-empty BillAddress. Otherwise NULLIF turns empty parts
        // into NULL so CONCAT_WS skips them, and the outer NULLIF turns an all-empty result into
        // NULL. Example: only a building number and a district set gives those two joined by a
        // comma.
        SqlQuery = @"
SELECT c.`Id` AS PartyId, c.`RegionalName`, c.`VatRegNo`, c.`PhoneNo` AS Phone, c.`Email`, c.`ContactPerson` AS Contact,
       COALESCE(NULLIF(TRIM(c.`BillAddress`), ''),
                NULLIF(CONCAT_WS(', ', NULLIF(c.`BuildingNo`, ''), NULLIF(c.`StreetName`, ''), NULLIF(c.`District`, ''), NULLIF(c.`PostalCode`, '')), '')) AS Address,
       COALESCE(c.`ClientGroupId`, 0) AS GroupId, COALESCE(g.`Name`, '(No Group)') AS GroupName
FROM `TblClient` c
LEFT JOIN `TblClientGroup` g ON g.`Id` = c.`ClientGroupId`
WHERE c.`Id` IN @PartyIds;";

        // Keyed by party id so each row finds its details directly; a row whose client is not
        // found keeps its party fields unset.
        var details = (await GetDataListAsync<PartyDetails>(SqlQuery, new { PartyIds = partyIds }))
                      .ToDictionary(d => d.PartyId);

        foreach (var r in rows)
            if (details.TryGetValue(r.PartyId, out var d))
            {
                r.PartyRegionalName = d.RegionalName;
                r.PartyAddress = d.Address;
                r.PartyVatRegNo = d.VatRegNo;
                r.PartyPhone = d.Phone;
                r.PartyEmail = d.Email;
                r.PartyContact = d.Contact;
                r.GroupId = d.GroupId;
                r.GroupName = d.GroupName;
            }
    }

    // -------------------------------------------------------------------
    // Party-wise balance — open documents per party, with available credits
    // -------------------------------------------------------------------
    public async Task<List<PartyBalanceRow>> GetPartyBalancesAsync(PartyReportFilter filter, List<int> branchIds)
    {
        // Advances (negative opening balances) arrive with the open items and unused credits
        // arrive separately; both end up in AvailableCredits.
        var items = await GetOpenItemsAsync(filter.AsOfDate, branchIds, filter.PartyId, includeAdvances: true);
        var credits = await GetCreditRowsAsync(branchIds, filter.PartyId, null, null, unusedOnly: true);

        var rows = new Dictionary<int, PartyBalanceRow>();
        // Creates the party's row on first sight and reuses it afterwards, so a party that has
        // only credits still gets a row.
        PartyBalanceRow Row(int partyId, string name, string code)
        {
            if (!rows.TryGetValue(partyId, out var r))
                rows[partyId] = r = new PartyBalanceRow { PartyId = partyId, PartyName = name, PartyCode = code };
            return r;
        }

        foreach (var i in items)
        {
            var r = Row(i.PartyId, i.PartyName, i.PartyCode);
            // Subtracting a negative balance adds its size to the credits. Example: documents
            // totalling 500, an advance of -100 and an unused credit of 50 give DocumentBalance
            // 500, AvailableCredits 150 and NetBalance 350.
            if (i.Balance < 0) r.AvailableCredits -= i.Balance;   // posted advance / unused overpayment
            else r.DocumentBalance += i.Balance;
        }
        foreach (var c in credits)
            Row(c.PartyId, c.PartyName, c.PartyCode).AvailableCredits += c.Remaining;

        foreach (var r in rows.Values)
            r.NetBalance = r.DocumentBalance - r.AvailableCredits;

        // Largest net balances come first; parties whose credits exceed their documents have a
        // negative NetBalance and sort last.
        return rows.Values.OrderByDescending(r => r.NetBalance).ThenBy(r => r.PartyName).ToList();
    }

    // -------------------------------------------------------------------
    // Balance summary — opening balance + charges − settlements per party
    // -------------------------------------------------------------------
    public async Task<List<PartyBalanceSummaryRow>> GetPartyBalanceSummaryAsync(PartyReportFilter filter, List<int> branchIds)
    {
        if (!branchIds.Any()) return new List<PartyBalanceSummaryRow>();

        // The opening figure is what was still open at the end of the day before FromDate,
        // advances included, so the period starts from the balance the open-item reports would
        // show for that day.
        var opening = await GetOpenItemsAsync(filter.FromDate.Date.AddDays(-1), branchIds, filter.PartyId, includeAdvances: true);

        var param = new
        {
            DocStatuses = Side.DocStatuses,
            BranchIds = branchIds,
            FromDate = filter.FromDate.Date,
            ToDateExclusive = filter.ToDate.Date.AddDays(1),
            filter.PartyId
        };

        // Charges in the period are document totals and opening-balance entries dated within the
        // range, each converted with its own rate. They are grouped by party and by IsOpening so
        // the two kinds can go to different columns. DocFilter gets an empty alias because the
        // inner SELECT has none.
        SqlQuery = $@"
SELECT x.`PartyId`, c.`ClientName` AS PartyName, c.`ClientCode` AS PartyCode, x.`IsOpening`, SUM(x.`Amount`) AS Amount
FROM (
    SELECT `{Side.PartyColumn}` AS PartyId, `BranchId`, `VchDateTime`, 0 AS IsOpening, `TotalAmountWithTax` * `ExchangeRate` AS Amount
    FROM `{Side.DocTable}` WHERE `Status` IN @DocStatuses{DocFilter("")}
    UNION ALL
    SELECT `{Side.PartyColumn}` AS PartyId, `BranchId`, `VchDateTime`, 1 AS IsOpening, `Amount` * `ExchangeRate` AS Amount
    FROM `{Side.OpeningTable}` WHERE `Status` = {Side.OpeningActiveStatus}
) x
INNER JOIN `TblClient` c ON c.`Id` = x.`PartyId`
WHERE x.`BranchId` IN @BranchIds
  AND x.`VchDateTime` >= @FromDate AND x.`VchDateTime` < @ToDateExclusive
  AND (@PartyId IS NULL OR x.`PartyId` = @PartyId)
GROUP BY x.`PartyId`, c.`ClientName`, c.`ClientCode`, x.`IsOpening`;";

        var charged = await GetDataListAsync<PartyAmount>(SqlQuery, param);

        // Settlements are confirmed payment lines dated within the range, converted with the rate
        // of the document or opening balance they settle, whatever that item's own date. Branch
        // and party filters use the settled item's values.
        SqlQuery = $@"
SELECT x.`PartyId`, c.`ClientName` AS PartyName, c.`ClientCode` AS PartyCode, SUM(x.`Amount`) AS Amount
FROM (
    SELECT doc.`{Side.PartyColumn}` AS PartyId, doc.`BranchId`, d.`PayAmount` * doc.`ExchangeRate` AS Amount
    FROM `{Side.PaymentDetailTable}` d
    INNER JOIN `{Side.PaymentMasterTable}` p ON p.`Id` = d.`PaymentId`
    INNER JOIN `{Side.DocTable}` doc ON doc.`Id` = d.`{Side.PaymentDetailDocColumn}`
    WHERE doc.`Status` IN @DocStatuses
      AND p.`Status` = {Side.PaymentConfirmedStatus} AND p.`VchDateTime` >= @FromDate AND p.`VchDateTime` < @ToDateExclusive
    UNION ALL
    SELECT ob.`{Side.PartyColumn}` AS PartyId, ob.`BranchId`, d.`PayAmount` * ob.`ExchangeRate` AS Amount
    FROM `{Side.PaymentDetailTable}` d
    INNER JOIN `{Side.PaymentMasterTable}` p ON p.`Id` = d.`PaymentId`
    INNER JOIN `{Side.OpeningTable}` ob ON ob.`Id` = d.`OpeningBalanceId`
    WHERE ob.`Status` = {Side.OpeningActiveStatus}
      AND p.`Status` = {Side.PaymentConfirmedStatus} AND p.`VchDateTime` >= @FromDate AND p.`VchDateTime` < @ToDateExclusive
) x
INNER JOIN `TblClient` c ON c.`Id` = x.`PartyId`
WHERE x.`BranchId` IN @BranchIds
  AND (@PartyId IS NULL OR x.`PartyId` = @PartyId)
GROUP BY x.`PartyId`, c.`ClientName`, c.`ClientCode`;";

        var settled = await GetDataListAsync<PartyAmount>(SqlQuery, param);

        var rows = new Dictionary<int, PartyBalanceSummaryRow>();
        PartyBalanceSummaryRow Row(int partyId, string name, string code)
        {
            if (!rows.TryGetValue(partyId, out var r))
                rows[partyId] = r = new PartyBalanceSummaryRow { PartyId = partyId, PartyName = name, PartyCode = code };
            return r;
        }

        // Opening uses each item's remaining Balance, which is negative for an advance.
        foreach (var o in opening) Row(o.PartyId, o.PartyName, o.PartyCode).OpeningBalance += o.Balance;
        foreach (var c in charged)
        {
            var r = Row(c.PartyId, c.PartyName, c.PartyCode);
            // Opening-balance entries posted inside the period add to OpeningBalance, not to
            // Charged.
            if (c.IsOpening) r.OpeningBalance += c.Amount; else r.Charged += c.Amount;
        }
        foreach (var s in settled) Row(s.PartyId, s.PartyName, s.PartyCode).Settled += s.Amount;

        // Example: opening 1,000, charged 500 and settled 300 close at 1,200.
        foreach (var r in rows.Values) r.ClosingBalance = r.OpeningBalance + r.Charged - r.Settled;

        return rows.Values.OrderBy(r => r.PartyName).ToList();
    }

    // -------------------------------------------------------------------
    // Credit reports
    // -------------------------------------------------------------------
    public async Task<List<PartyCreditRow>> GetCreditsAsync(PartyReportFilter filter, List<int> branchIds)
    {
        // Unlike the statement and balance reports, this passes the caller's date range and
        // UnusedCreditsOnly switch through.
        var rows = await GetCreditRowsAsync(branchIds, filter.PartyId, filter.FromDate, filter.ToDate, filter.UnusedCreditsOnly);
        // The rows are returned as the base PartyCreditRow type, and the extra PartyId and
        // PartyCode stay on the objects.
        return rows.Select(r => (PartyCreditRow)r).ToList();
    }

    /// <summary>
    /// Not async itself: the SQL is assigned synchronously, then the local AfterQuery runs it and
    /// labels the rows, reading SqlQuery before its first await.
    /// </summary>
    private Task<List<CreditRowWithParty>> GetCreditRowsAsync(List<int> branchIds, int? partyId, DateTime? fromDate, DateTime? toDate, bool unusedOnly)
    {
        // An empty branch list returns an already completed task with no rows.
        if (!branchIds.Any()) return Task.FromResult(new List<CreditRowWithParty>());

        // Each credit joins to its source by SourceType, a credit note or an overpayment payment.
        // Amounts convert with the credit note's rate, and overpayment credits use 1 because that
        // join leaves cn null. Branch, number and date come from whichever source matched, so a
        // credit with no matching source row fails the branch filter and is dropped.
        SqlQuery = $@"
SELECT cr.`Id` AS CreditId, cr.`SourceType`, cr.`SourceTrId`, cr.`{Side.PartyColumn}` AS PartyId,
       c.`ClientName` AS PartyName, c.`ClientCode` AS PartyCode,
       COALESCE(cn.`FullVchNo`, p.`FullVchNo`) AS SourceNo,
       COALESCE(cn.`VchDateTime`, p.`VchDateTime`) AS SourceDate,
       b.`Name` AS BranchName,
       cr.`Amount` * COALESCE(cn.`ExchangeRate`, 1) AS Amount,
       (cr.`Amount` - cr.`RemainingAmount`) * COALESCE(cn.`ExchangeRate`, 1) AS Used,
       cr.`RemainingAmount` * COALESCE(cn.`ExchangeRate`, 1) AS Remaining
FROM `{Side.CreditTable}` cr
INNER JOIN `TblClient` c ON c.`Id` = cr.`{Side.PartyColumn}`
LEFT JOIN `{Side.CreditNoteTable}` cn ON cr.`SourceType` = {Side.CreditNoteSource} AND cn.`Id` = cr.`SourceTrId`
LEFT JOIN `{Side.PaymentMasterTable}` p ON cr.`SourceType` = {Side.OverPaymentSource} AND p.`Id` = cr.`SourceTrId`
LEFT JOIN `TblBranch` b ON b.`Id` = COALESCE(cn.`BranchId`, p.`BranchId`)
WHERE COALESCE(cn.`BranchId`, p.`BranchId`) IN @BranchIds
  AND (@PartyId IS NULL OR cr.`{Side.PartyColumn}` = @PartyId)
  AND (@FromDate IS NULL OR COALESCE(cn.`VchDateTime`, p.`VchDateTime`) >= @FromDate)
  AND (@ToDateExclusive IS NULL OR COALESCE(cn.`VchDateTime`, p.`VchDateTime`) < @ToDateExclusive)
  AND (@UnusedOnly = 0 OR cr.`RemainingAmount` > 0)
ORDER BY SourceDate, cr.`Id`;";

        return AfterQuery();

        async Task<List<CreditRowWithParty>> AfterQuery()
        {
            // FromDate and ToDateExclusive stay null when no bound is given, which disables those
            // conditions in the SQL; otherwise ToDate is widened to the next midnight.
            var res = (await GetDataListAsync<CreditRowWithParty>(SqlQuery, new
            {
                BranchIds = branchIds,
                PartyId = partyId,
                FromDate = fromDate?.Date,
                ToDateExclusive = toDate?.Date.AddDays(1),
                UnusedOnly = unusedOnly
            })).ToList();
            // Any source type other than the credit-note value is labelled Excess Payment.
            foreach (var r in res)
                r.SourceTypeText = r.SourceType == Side.CreditNoteSource ? Side.CreditNoteLabel : "Excess Payment";
            return res;
        }
    }

    /// <summary>
    /// Adds PartyId and PartyCode so the balance and statement code can group and label credits by
    /// party.
    /// </summary>
    private sealed class CreditRowWithParty : PartyCreditRow
    {
        public int PartyId { get; set; }
        public string PartyCode { get; set; } = default!;
    }

    // -------------------------------------------------------------------
    // Credit refund register
    // -------------------------------------------------------------------
    public async Task<List<CreditRefundRow>> GetRefundsAsync(PartyReportFilter filter, List<int> branchIds)
    {
        if (!branchIds.Any()) return new List<CreditRefundRow>();

        // Lists confirmed refunds dated within the range, with the account they were paid from.
        // The account join is LEFT, so a refund without one still appears.
        SqlQuery = $@"
SELECT r.`Id` AS RefundId, r.`FullVchNo`, r.`VchDateTime`, c.`ClientName` AS PartyName, b.`Name` AS BranchName,
       acc.`AccName` AS PaidFromAccName, r.`RefundAmount` AS Amount, r.`Note`
FROM `{Side.RefundTable}` r
INNER JOIN `TblClient` c ON c.`Id` = r.`{Side.PartyColumn}`
INNER JOIN `TblBranch` b ON b.`Id` = r.`BranchId`
LEFT JOIN `TblAccount` acc ON acc.`Id` = r.`PaidFromAccId`
WHERE r.`Status` = {Side.RefundConfirmedStatus}
  AND r.`BranchId` IN @BranchIds
  AND r.`VchDateTime` >= @FromDate AND r.`VchDateTime` < @ToDateExclusive
  AND (@PartyId IS NULL OR r.`{Side.PartyColumn}` = @PartyId)
ORDER BY r.`VchDateTime`, r.`Id`;";

        return (await GetDataListAsync<CreditRefundRow>(SqlQuery, new
        {
            BranchIds = branchIds,
            FromDate = filter.FromDate.Date,
            ToDateExclusive = filter.ToDate.Date.AddDays(1),
            filter.PartyId
        })).ToList();
    }

    // -------------------------------------------------------------------
    // Ledger statement for one party, as a journal-line ledger with
    // a running balance from the period's opening balance
    // -------------------------------------------------------------------
    public async Task<List<PartyLedgerRow>> GetLedgerAsync(PartyReportFilter filter, List<int> branchIds)
    {
        // A ledger needs exactly one party: a null or non-positive PartyId returns nothing, since
        // a null compared with > 0 is false.
        if (!branchIds.Any() || !(filter.PartyId > 0)) return new List<PartyLedgerRow>();

        // Balances are expressed in the side's normal direction, debit minus credit on a debit
        // control account and credit minus debit otherwise, so a positive figure is the usual
        // balance for that side.
        var side = Side.ControlAccountIsDebit ? "je.`DrAmount` - je.`CrAmount`" : "je.`CrAmount` - je.`DrAmount`";

        // Filtering on the control account keeps revenue/VAT/cash lines out of the statement.
        SqlQuery = $@"
SELECT COALESCE(SUM({side}), 0)
FROM `TblJournalEntry` je
INNER JOIN `TblPreference` pref ON pref.`Id` = 1
WHERE je.`AccId` = pref.`{Side.ControlAccountColumn}` AND je.`ClientId` = @PartyId
  AND je.`BranchId` IN @BranchIds AND je.`TranDate` < @FromDate{JournalDocumentNumbers.CancelledFilter(filter.ShowCancelled, "je")};";

        // The opening sums that expression over control-account lines dated before FromDate, and
        // COALESCE gives 0 for a party with no earlier lines. The control account id comes from
        // the single TblPreference row with Id 1.
        var opening = await GetDataSingleAsync<decimal>(SqlQuery, new
        {
            BranchIds = branchIds,
            FromDate = filter.FromDate.Date,
            ToDateExclusive = filter.ToDate.Date.AddDays(1),
            filter.PartyId
        });

        // Period lines for the same account and party are read in the chronological order
        // JournalDocumentNumbers supplies, which the running balance below relies on. The same
        // cancelled filter is applied as for the opening, so the two agree.
        SqlQuery = $@"
SELECT je.`TranDate`, je.`RefType`, je.`RefTrId`, je.`Narration`, b.`Name` AS BranchName,
       je.`DrAmount` AS Debit, je.`CrAmount` AS Credit,
       {JournalDocumentNumbers.Sql("je")} AS DocumentNo
FROM `TblJournalEntry` je
INNER JOIN `TblPreference` pref ON pref.`Id` = 1
LEFT JOIN `TblBranch` b ON b.`Id` = je.`BranchId`
WHERE je.`AccId` = pref.`{Side.ControlAccountColumn}` AND je.`ClientId` = @PartyId
  AND je.`BranchId` IN @BranchIds
  AND je.`TranDate` >= @FromDate AND je.`TranDate` < @ToDateExclusive{JournalDocumentNumbers.CancelledFilter(filter.ShowCancelled, "je")}
ORDER BY {JournalDocumentNumbers.ChronologicalOrderSql("je")};";

        var txns = (await GetDataListAsync<PartyLedgerRow>(SqlQuery, new
        {
            BranchIds = branchIds,
            FromDate = filter.FromDate.Date,
            ToDateExclusive = filter.ToDate.Date.AddDays(1),
            filter.PartyId
        })).ToList();

        var rows = new List<PartyLedgerRow>();
        // The first row carries the opening balance dated FromDate with no debit or credit, so the
        // running balance starts from it.
        rows.Add(new PartyLedgerRow
        {
            TranDate = filter.FromDate.Date,
            RefType = "Opening",
            RowType = "Opening",
            DocumentNo = "Opening Balance",
            Balance = opening,
            BalanceSide = BalanceSideOf(opening)
        });

        var side0 = opening;
        foreach (var t in txns)
        {
            // Each line moves the balance in the side's terms. Example on a debit side: opening
            // 200, then a debit of 500 and a credit of 300 give balances 700 and 400, both shown
            // as Dr.
            side0 += Side.ControlAccountIsDebit ? (t.Debit - t.Credit) : (t.Credit - t.Debit);
            t.Balance = side0;
            t.BalanceSide = BalanceSideOf(side0);
            rows.Add(t);
        }
        return rows;
    }

    /// <summary>
    /// One row per document for the party, netting its control-account lines, with a running balance.
    /// Documents that net to nothing are left out.
    /// </summary>
    public async Task<List<PartyTransactionRow>> GetPartyTransactionsAsync(int partyId, List<int> branchIds)
    {
        // An invalid party id or no branches gives an empty list before any query runs.
        if (!branchIds.Any() || partyId <= 0) return new List<PartyTransactionRow>();

        // The range from 1900 to a century ahead takes in every entry, so the whole history comes
        // back as lines to collapse into one row per document.
        var ledger = await GetLedgerAsync(new PartyReportFilter
        {
            PartyId = partyId,
            FromDate = new DateTime(1900, 1, 1),
            ToDate = DateTime.Today.AddYears(100),
            ShowCancelled = false
        }, branchIds);

        var rows = new List<PartyTransactionRow>();
        // The dictionary finds a document's row by (RefType, RefTrId), while the list keeps the
        // order in which documents first appear, which is the ledger's chronological order.
        var byDocument = new Dictionary<(string RefType, int RefTrId), PartyTransactionRow>();

        // Only journal lines are netted; the Opening row, whose RowType is Opening, is skipped.
        foreach (var line in ledger.Where(l => l.RowType == "Line"))
        {
            var amount = Side.ControlAccountIsDebit ? line.Debit - line.Credit : line.Credit - line.Debit;
            // Date, number, branch and narration come from the first line seen for the document;
            // later lines only add to Amount.
            if (!byDocument.TryGetValue((line.RefType, line.RefTrId), out var row))
            {
                row = new PartyTransactionRow
                {
                    TranDate = line.TranDate,
                    RefType = line.RefType,
                    RefTrId = line.RefTrId,
                    DocumentNo = line.DocumentNo,
                    BranchName = line.BranchName,
                    Narration = line.Narration
                };
                byDocument[(line.RefType, line.RefTrId)] = row;
                rows.Add(row);
            }
            row.Amount += amount;
        }

        // Documents whose lines cancel out are dropped. Example: a debit of 200 and a credit of
        // 200 net to 0 and disappear, as does any net under 0.005.
        rows.RemoveAll(r => Math.Abs(r.Amount) < 0.005m);

        // The running balance starts at zero rather than at the ledger's opening and covers only
        // the documents kept.
        decimal balance = 0;
        foreach (var r in rows)
        {
            balance += r.Amount;
            r.Balance = balance;
        }
        return rows;
    }

    // -------------------------------------------------------------------
    // Journal-line based party ledger / trial balance
    // -------------------------------------------------------------------

    /// <summary>"Dr" or "Cr" for a balance in the side's own terms; empty when it is zero.</summary>
    private string BalanceSideOf(decimal sideBalance)
    {
        // owed is positive when the balance sits on the debit side, whichever side this is.
        // Example: a vendor balance of 300 in credit-minus-debit terms gives owed -300 and "Cr"; a
        // customer balance of 300 gives "Dr".
        var owed = Side.ControlAccountIsDebit ? sideBalance : -sideBalance;
        return owed > 0 ? "Dr" : owed < 0 ? "Cr" : "";
    }

    /// <summary>
    /// One party's totals from GetJournalTotalsAsync. Opening is debit minus credit, not the side's
    /// own direction, so callers flip it where they need side terms.
    /// </summary>
    private sealed class PartyJournalTotal
    {
        public int PartyId { get; set; }
        public string PartyName { get; set; } = default!;
        public string PartyCode { get; set; } = default!;
        public decimal Opening { get; set; }
        public decimal Debit { get; set; }
        public decimal Credit { get; set; }
    }

    /// <summary>
    /// Journal debit/credit per party on the control account. Opening = before
    /// <paramref name="fromDate"/>; Debit/Credit cover [fromDate, toDateExclusive).
    /// </summary>
    private async Task<List<PartyJournalTotal>> GetJournalTotalsAsync(DateTime fromDate, DateTime toDateExclusive, int? partyId,
        List<int> branchIds, bool showCancelled = true)
    {
        // One pass over the control-account lines up to the end date: lines before FromDate build
        // Opening and the rest build Debit and Credit. Only parties with at least one line before
        // ToDateExclusive appear, because the rows come from grouping the journal itself.
        SqlQuery = $@"
SELECT c.`Id` AS PartyId, c.`ClientName` AS PartyName, c.`ClientCode` AS PartyCode,
       COALESCE(SUM(CASE WHEN je.`TranDate` < @FromDate THEN je.`DrAmount` - je.`CrAmount` ELSE 0 END), 0) AS Opening,
       COALESCE(SUM(CASE WHEN je.`TranDate` >= @FromDate THEN je.`DrAmount` ELSE 0 END), 0) AS Debit,
       COALESCE(SUM(CASE WHEN je.`TranDate` >= @FromDate THEN je.`CrAmount` ELSE 0 END), 0) AS Credit
FROM `TblJournalEntry` je
INNER JOIN `TblPreference` pref ON pref.`Id` = 1
INNER JOIN `TblClient` c ON c.`Id` = je.`ClientId`
WHERE je.`AccId` = pref.`{Side.ControlAccountColumn}`
  AND je.`BranchId` IN @BranchIds
  AND je.`TranDate` < @ToDateExclusive
  AND (@PartyId IS NULL OR je.`ClientId` = @PartyId){JournalDocumentNumbers.CancelledFilter(showCancelled, "je")}
GROUP BY c.`Id`, c.`ClientName`, c.`ClientCode`
ORDER BY c.`ClientName`;";

        return (await GetDataListAsync<PartyJournalTotal>(SqlQuery, new
        {
            BranchIds = branchIds,
            FromDate = fromDate,
            ToDateExclusive = toDateExclusive,
            PartyId = partyId
        })).ToList();
    }

    private static PartyTrialBalanceRow ToTrialBalanceRow(PartyJournalTotal t)
    {
        // Splits the signed opening and closing into debit and credit columns. Example: Opening
        // -200, Debit 500 and Credit 100 give OpeningCredit 200 and a net of 200, so ClosingDebit
        // is 200.
        var net = t.Opening + t.Debit - t.Credit;
        return new PartyTrialBalanceRow
        {
            PartyId = t.PartyId,
            PartyName = t.PartyName,
            PartyCode = t.PartyCode,
            OpeningDebit = t.Opening > 0 ? t.Opening : 0,
            OpeningCredit = t.Opening < 0 ? -t.Opening : 0,
            Debit = t.Debit,
            Credit = t.Credit,
            ClosingDebit = net > 0 ? net : 0,
            ClosingCredit = net < 0 ? -net : 0
        };
    }

    /// <summary>Party trial balance: opening, period debits and credits, and closing balance per party.</summary>
    public async Task<List<PartyTrialBalanceRow>> GetTrialBalanceAsync(PartyReportFilter filter, List<int> branchIds)
    {
        if (!branchIds.Any()) return new List<PartyTrialBalanceRow>();

        var totals = await GetJournalTotalsAsync(filter.FromDate.Date, filter.ToDate.Date.AddDays(1), filter.PartyId, branchIds, filter.ShowCancelled);
        // Parties whose opening and period movements are all zero are dropped; a party whose
        // debits and credits cancel within the period is still kept.
        return totals.Where(t => t.Opening != 0 || t.Debit != 0 || t.Credit != 0).Select(ToTrialBalanceRow).ToList();
    }

    /// <summary>Debit/credit balance per party through <see cref="PartyReportFilter.AsOfDate"/> (from account start).</summary>
    public async Task<List<PartyTrialBalanceRow>> GetDebitCreditBalancesAsync(PartyReportFilter filter, List<int> branchIds)
    {
        if (!branchIds.Any()) return new List<PartyTrialBalanceRow>();

        // Starting from 1900 puts every posted line into the Debit and Credit totals, and only
        // parties with a non-zero closing balance are kept.
        var fromDate = new DateTime(1900, 1, 1);
        var toDateExclusive = filter.AsOfDate.Date.AddDays(1);
        var totals = await GetJournalTotalsAsync(fromDate, toDateExclusive, filter.PartyId, branchIds, filter.ShowCancelled);
        return totals.Select(ToTrialBalanceRow)
                     .Where(r => r.ClosingDebit != 0 || r.ClosingCredit != 0)
                     .ToList();
    }

    /// <summary>All parties' ledgers in one result — same logic as <see cref="GetLedgerAsync"/> per party.</summary>
    public async Task<List<PartyLedgerRow>> GetLedgerAllAsync(PartyReportFilter filter, List<int> branchIds)
    {
        if (!branchIds.Any()) return new List<PartyLedgerRow>();

        var fromDate = filter.FromDate.Date;
        var toDateExclusive = filter.ToDate.Date.AddDays(1);
        // The totals supply each party's opening, name and code and decide which parties appear;
        // lines are fetched separately and matched by party id.
        var totals = await GetJournalTotalsAsync(fromDate, toDateExclusive, filter.PartyId, branchIds, filter.ShowCancelled);

        // Lines without a ClientId are left out so every line can be grouped under a party.
        SqlQuery = $@"
SELECT je.`ClientId` AS PartyId, je.`TranDate`, je.`RefType`, je.`RefTrId`, je.`Narration`, b.`Name` AS BranchName,
       je.`DrAmount` AS Debit, je.`CrAmount` AS Credit,
       {JournalDocumentNumbers.Sql("je")} AS DocumentNo
FROM `TblJournalEntry` je
INNER JOIN `TblPreference` pref ON pref.`Id` = 1
LEFT JOIN `TblBranch` b ON b.`Id` = je.`BranchId`
WHERE je.`AccId` = pref.`{Side.ControlAccountColumn}`
  AND je.`ClientId` IS NOT NULL
  AND je.`BranchId` IN @BranchIds
  AND je.`TranDate` >= @FromDate AND je.`TranDate` < @ToDateExclusive
  AND (@PartyId IS NULL OR je.`ClientId` = @PartyId){JournalDocumentNumbers.CancelledFilter(filter.ShowCancelled, "je")}
ORDER BY {JournalDocumentNumbers.ChronologicalOrderSql("je")};";

        var txns = await GetDataListAsync<PartyLedgerRow>(SqlQuery, new
        {
            BranchIds = branchIds,
            FromDate = fromDate,
            ToDateExclusive = toDateExclusive,
            PartyId = filter.PartyId
        });

        // ToLookup returns an empty sequence for a party without lines, so byParty can be indexed
        // for every total.
        var byParty = txns.ToLookup(l => l.PartyId);
        var rows = new List<PartyLedgerRow>();

        foreach (var t in totals)
        {
            var txnsForParty = byParty[t.PartyId].ToList();
            // A party with no opening and no lines in the period is skipped; one with only an
            // opening still gets Opening and Closing rows.
            if (t.Opening == 0 && txnsForParty.Count == 0) continue;

            // Opening from the totals is debit minus credit, so it is negated on a credit side to
            // match BalanceSideOf and the running balance.
            var side = Side.ControlAccountIsDebit ? t.Opening : -t.Opening;
            rows.Add(new PartyLedgerRow
            {
                PartyId = t.PartyId,
                PartyName = t.PartyName,
                PartyCode = t.PartyCode,
                RowType = "Opening",
                TranDate = fromDate,
                RefType = "Opening",
                DocumentNo = "Opening Balance",
                Balance = side,
                BalanceSide = BalanceSideOf(side)
            });

            foreach (var txn in txnsForParty)
            {
                side += Side.ControlAccountIsDebit ? (txn.Debit - txn.Credit) : (txn.Credit - txn.Debit);
                // The line query does not read name or code, so they are copied from the totals
                // row.
                txn.PartyName = t.PartyName;
                txn.PartyCode = t.PartyCode;
                txn.Balance = side;
                txn.BalanceSide = BalanceSideOf(side);
                rows.Add(txn);
            }

            // The Closing row shows the period's total debits and credits and the final running
            // balance, dated ToDate.
            rows.Add(new PartyLedgerRow
            {
                PartyId = t.PartyId,
                PartyName = t.PartyName,
                PartyCode = t.PartyCode,
                RowType = "Closing",
                TranDate = filter.ToDate.Date,
                RefType = "Closing",
                DocumentNo = "Closing Balance",
                Debit = txnsForParty.Sum(l => l.Debit),
                Credit = txnsForParty.Sum(l => l.Credit),
                Balance = side,
                BalanceSide = BalanceSideOf(side)
            });
        }
        return rows;
    }

    // -------------------------------------------------------------------
    // PDC register, maturity and summary
    // -------------------------------------------------------------------
    private static string PdcStatusText(int status) => status switch
    {
        1 => "Pending",
        2 => "Cleared",
        3 => "Bounced",
        4 => "Cancelled",
        _ => $"Status {status}"
    };

    /// <summary>
    /// Shared SELECT for the cheque reports. It ends inside the WHERE clause without ORDER BY, so
    /// callers append further AND conditions and their own ordering. OriginalAmount is in the
    /// cheque's currency and Amount in base currency. PdcStatusText maps status 1 to 4 to Pending,
    /// Cleared, Bounced and Cancelled and shows any other value as "Status n".
    /// </summary>
    private string PdcSelect => $@"
SELECT p.`Id` AS PdcId, p.`FullVchNo`, p.`VchDateTime`, p.`{Side.PartyColumn}` AS PartyId,
       c.`ClientName` AS PartyName, c.`ClientCode` AS PartyCode, b.`Name` AS BranchName,
       p.`ChequeNumber`, p.`ChequeDate`, p.`DraweeBankName`, cur.`Code` AS CurrencyCode, p.`ExchangeRate`,
       p.`Amount` AS OriginalAmount, p.`Amount` * p.`ExchangeRate` AS Amount, p.`Status`,
       p.`ClearedDate`, a.`AccName` AS ClearedAccName, p.`BounceReason`, p.`Note`
FROM `{Side.PdcTable}` p
INNER JOIN `TblClient` c ON c.`Id` = p.`{Side.PartyColumn}`
INNER JOIN `TblBranch` b ON b.`Id` = p.`BranchId`
LEFT JOIN `TblCurrency` cur ON cur.`Id` = p.`CurrencyId`
LEFT JOIN `TblAccount` a ON a.`Id` = p.`{Side.PdcClearedAccountColumn}`
WHERE p.`BranchId` IN @BranchIds
  AND (@PartyId IS NULL OR p.`{Side.PartyColumn}` = @PartyId)";

    public async Task<List<PdcRow>> GetPdcRegisterAsync(PartyReportFilter filter, List<int> branchIds)
    {
        if (!branchIds.Any()) return new List<PdcRow>();

        // The date range applies to the cheque date or the voucher date as the filter chooses, and
        // the ordering follows the same field.
        var dateField = filter.PdcByChequeDate ? "p.`ChequeDate`" : "p.`VchDateTime`";
        SqlQuery = $@"{PdcSelect}
  AND {dateField} >= @FromDate AND {dateField} < @ToDateExclusive
  AND (@PdcStatus IS NULL OR p.`Status` = @PdcStatus)
ORDER BY {dateField}, p.`FullVchNo`;";

        // A null PdcStatus lists every status.
        var rows = (await GetDataListAsync<PdcRow>(SqlQuery, new
        {
            BranchIds = branchIds,
            filter.PartyId,
            filter.PdcStatus,
            FromDate = filter.FromDate.Date,
            ToDateExclusive = filter.ToDate.Date.AddDays(1)
        })).ToList();
        foreach (var r in rows) r.StatusText = PdcStatusText(r.Status);
        return rows;
    }

    public async Task<List<PdcRow>> GetPdcMaturityAsync(PartyReportFilter filter, List<int> branchIds)
    {
        if (!branchIds.Any()) return new List<PdcRow>();

        // Maturity covers only status 1 (Pending) cheques recorded up to the as-of day, ordered by
        // when they fall due.
        SqlQuery = PdcSelect + @"
  AND p.`Status` = 1
  AND p.`VchDateTime` < @AsOfExclusive
ORDER BY p.`ChequeDate`, p.`FullVchNo`;";

        var asOf = filter.AsOfDate.Date;
        var rows = (await GetDataListAsync<PdcRow>(SqlQuery, new
        {
            BranchIds = branchIds,
            filter.PartyId,
            AsOfExclusive = asOf.AddDays(1)
        })).ToList();

        foreach (var r in rows)
        {
            r.StatusText = PdcStatusText(r.Status);
            // Positive means days still to go; negative means the cheque date has passed.
            r.DaysToMaturity = (r.ChequeDate.Date - asOf).Days;
            // The arms are tried in order, so each later range only sees values above the earlier
            // ones. Example: a cheque dated 5 days before the as-of day gives -5 and Past Due, 7
            // days ahead gives 1-7 Days, 10 ahead gives 8-30 Days and 31 ahead gives Over 30 Days.
            r.MaturityBucket = r.DaysToMaturity switch
            {
                < 0 => "Past Due",
                0 => "Due Today",
                <= 7 => "1-7 Days",
                <= 30 => "8-30 Days",
                _ => "Over 30 Days"
            };
        }
        return rows;
    }

    public async Task<List<PdcSummaryRow>> GetPdcSummaryAsync(PartyReportFilter filter, List<int> branchIds)
    {
        // A fresh filter copies only the dates, party and date basis; PdcStatus is not copied, so
        // the caller's status choice does not narrow the summary.
        var rows = await GetPdcRegisterAsync(new PartyReportFilter
        {
            FromDate = filter.FromDate,
            ToDate = filter.ToDate,
            PartyId = filter.PartyId,
            PdcByChequeDate = filter.PdcByChequeDate
        }, branchIds);

        // Each party gets a count and a base-currency amount for every status.
        return rows.GroupBy(r => r.PartyId)
            .Select(g =>
            {
                var s = new PdcSummaryRow
                {
                    PartyId = g.Key,
                    PartyName = g.First().PartyName,
                    PartyCode = g.First().PartyCode,
                    PendingCount = g.Count(r => r.Status == 1),
                    PendingAmount = g.Where(r => r.Status == 1).Sum(r => r.Amount),
                    ClearedCount = g.Count(r => r.Status == 2),
                    ClearedAmount = g.Where(r => r.Status == 2).Sum(r => r.Amount),
                    BouncedCount = g.Count(r => r.Status == 3),
                    BouncedAmount = g.Where(r => r.Status == 3).Sum(r => r.Amount),
                    CancelledCount = g.Count(r => r.Status == 4),
                    CancelledAmount = g.Where(r => r.Status == 4).Sum(r => r.Amount),
                };
                // The totals add pending, cleared and bounced cheques only; cancelled ones have
                // their own columns but stay out of TotalCount and TotalAmount, which orders the
                // list.
                s.TotalCount = s.PendingCount + s.ClearedCount + s.BouncedCount;
                s.TotalAmount = s.PendingAmount + s.ClearedAmount + s.BouncedAmount;
                return s;
            })
            .OrderByDescending(r => r.TotalAmount).ThenBy(r => r.PartyName).ToList();
    }
}
