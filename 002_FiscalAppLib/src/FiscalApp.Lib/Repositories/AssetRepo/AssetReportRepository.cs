/*
 * Builds three fixed-asset reports for the branches a caller passes in: an as-of register, a
 * month-by-month depreciation schedule and a per-category cost and depreciation roll-forward. Each
 * public method first loads the assets in scope through AssetsAsync, then pulls posted
 * depreciation totals, posted adjustments or raw depreciation lines and combines them in memory.
 * Cost at a date is rebuilt from the stored cost by backing out later adjustments, and accumulated
 * depreciation is the opening balance plus posted lines plus depreciation adjustments. Each query
 * is placed in the inherited SqlQuery just before it runs, and the awaits run one after another.
 * An empty branch list returns an empty result without querying.
 */
using Dapper;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models;
using FiscalApp.Models.AssetModels;
using static Dapper.SqlMapper;

namespace FiscalApp.Lib.Repositories.AssetRepo;

public class AssetReportRepository : MasterBase, IAssetReportRepository
{
    public AssetReportRepository(ITenantContext tenantContext)
        : base(tenantContext)
    {
    }

    // The assets in scope, keyed to their staff (branch scope, as-of filter, optional category).
    private async Task<List<AssetRow>> AssetsAsync(AssetReportFilter f, List<int> branchIds, DateTime inServiceBy)
    {
        SqlQuery = @"
SELECT f.`Id`, f.`AssetCode`, f.`Name`, f.`CategoryId`, c.`Name` AS CategoryName, b.`Name` AS BranchName, e.`Name` AS CustodianName,
       f.`Location`, f.`InServiceDate`, f.`UsefulLifeMonths`, f.`Cost`, f.`OpeningAccumDep`, f.`OpeningAsOfDate`, f.`Status`, f.`DisposalDate`
FROM `TblFixedAsset` f
INNER JOIN `TblAssetCategory` c ON c.`Id` = f.`CategoryId`
INNER JOIN `TblBranch` b ON b.`Id` = f.`BranchId`
LEFT JOIN `TblEmployee` e ON e.`Id` = f.`CustodianId`
WHERE f.`Status` <> @Draft AND f.`BranchId` IN @BranchIds AND f.`InServiceDate` <= @By AND f.`Kind` = @Kind
  AND (@CategoryId IS NULL OR f.`CategoryId` = @CategoryId)
ORDER BY c.`Name`, f.`AssetCode`;";
        // DefaultIfEmpty(0) keeps the IN list from ever being empty. By is cut to a date, so an
        // asset in service at any time on that day still counts. A null, zero or negative
        // CategoryId becomes a null parameter, which turns the category condition off.
        return (await GetDataListAsync<AssetRow>(SqlQuery, new
        {
            Draft = (int)AssetStatus.Draft,
            Kind = (int)f.Kind,
            BranchIds = branchIds.DefaultIfEmpty(0).ToList(),
            By = inServiceBy.Date,
            CategoryId = f.CategoryId is > 0 ? f.CategoryId : (int?)null
        })).ToList();
    }

    // Posted (non-reversal) depreciation per asset from the from date (null = all) through to.
    private async Task<Dictionary<int, decimal>> PostedAsync(List<int> assetIds, DateTime? from, DateTime to)
    {
        // With no ids there is nothing to sum, so the query is skipped.
        if (!assetIds.Any())
        {
            return new Dictionary<int, decimal>();
        }
        SqlQuery = @"
SELECT `AssetId`, SUM(`Amount`) AS Amount FROM `TblAssetDepreciationLine`
WHERE `AssetId` IN @Ids AND `RunId` IS NOT NULL AND (@From IS NULL OR `PeriodEnd` >= @From) AND `PeriodEnd` <= @To
GROUP BY `AssetId`;";
        // Dapper fills the tuple from the two columns by position; both bounds are cut to dates
        // and compared inclusively against PeriodEnd.
        var rows = await GetDataListAsync<(int AssetId, decimal Amount)>(SqlQuery, new { Ids = assetIds, From = from?.Date, To = to.Date });
        // Assets with no matching line are absent from the dictionary, which is why callers read
        // it with GetValueOrDefault and get 0.
        return rows.ToDictionary(r => r.AssetId, r => r.Amount);
    }

    // Posted adjustments per asset.
    private async Task<ILookup<int, AdjRow>> AdjustmentsAsync(List<int> assetIds)
    {
        if (!assetIds.Any())
        {
            // An empty lookup still answers the indexer with an empty sequence, so CostOn and
            // CatchUp need no special case.
            return Array.Empty<AdjRow>().ToLookup(r => r.AssetId);
        }
        SqlQuery = @"
SELECT `AssetId`, `AdjDate`, `Amount`, `DepAdjustment` FROM `TblAssetAdjustment`
WHERE `AssetId` IN @Ids AND `Status` = @Posted;";
        // Only posted adjustments are loaded, with no date limit; each caller slices them by date
        // in CostOn or CatchUp.
        return (await GetDataListAsync<AdjRow>(SqlQuery, new { Ids = assetIds, Posted = (int)AdjustmentStatus.Posted })).ToLookup(r => r.AssetId);
    }

    // Asset's cost carrying amount immediately after date — cost movements only.
    private static decimal CostOn(AssetRow a, ILookup<int, AdjRow> adj, DateTime date)
    {
        // The stored Cost already includes every posted adjustment, so later ones are backed out:
        // cost 1000 with a +200 adjustment dated the 10th gives 800 on the 1st and 1000 on the
        // 31st.
        return a.Cost - adj[a.Id].Where(r => r.AdjDate > date).Sum(r => r.Amount);
    }

    // DepAdjustment amounts in the window (from null = beginning).
    private static decimal CatchUp(AssetRow a, ILookup<int, AdjRow> adj, DateTime? from, DateTime to)
    {
        // Both window ends are inclusive, and only the DepAdjustment column is summed, never
        // Amount.
        return adj[a.Id].Where(r => (from == null || r.AdjDate >= from) && r.AdjDate <= to).Sum(r => r.DepAdjustment);
    }

    private static string StatusText(AssetStatus s, AssetKind kind)
    {
        // Right-of-use assets get their own wording; any status not listed here reads "Running".
        return s switch
        {
            AssetStatus.FullyDepreciated => kind == AssetKind.RouAsset ? "Fully Used" : "Fully Depreciated",
            AssetStatus.WrittenOff => kind == AssetKind.RouAsset ? "Ended Early" : "Written Off",
            AssetStatus.Disposed => kind == AssetKind.RouAsset ? "Refunded" : "Sold",
            _ => "Running"
        };
    }

    public async Task<List<AssetRegisterRow>> GetRegisterAsync(AssetReportFilter filter, List<int> branchIds)
    {
        if (!branchIds.Any())
        {
            return new List<AssetRegisterRow>();
        }
        var asOf = filter.AsOfDate.Date;
        var assets = await AssetsAsync(filter, branchIds, asOf);

        // a leaving status keeps assets that left by the as-of date with their closing values.
        bool disposedStatus = filter.Status is AssetStatus.Disposed or AssetStatus.WrittenOff;
        // With Disposed or WrittenOff the asset must have that stored status and a disposal date
        // on or before the as-of date; a null DisposalDate makes the lifted comparison false, so
        // it is dropped. For any other filter, assets gone by the as-of date are dropped and the
        // stored status must match when one is given.
        assets = assets.Where(a => disposedStatus
            ? a.Status == filter.Status && a.DisposalDate <= asOf
            : (a.DisposalDate == null || a.DisposalDate > asOf) && (filter.Status == null || a.Status == filter.Status)).ToList();

        var posted = await PostedAsync(assets.Select(a => a.Id).ToList(), null, asOf);
        var adj = await AdjustmentsAsync(assets.Select(a => a.Id).ToList());

        return assets.Select(a =>
        {
            // The opening balance counts only once its as-of date is reached; a null
            // OpeningAsOfDate compares false and contributes 0.
            var accum = (a.OpeningAsOfDate <= asOf ? a.OpeningAccumDep : 0m) + posted.GetValueOrDefault(a.Id) + CatchUp(a, adj, null, asOf);
            var cost = CostOn(a, adj, asOf);
            // Example: cost 1200, opening 200 and posted 1000 give book value 0, so a still-held
            // asset reads "Fully Depreciated", or "Fully Used" for a right-of-use asset, while a
            // disposed one keeps its stored status label.
            return new AssetRegisterRow
            {
                AssetId = a.Id,
                AssetCode = a.AssetCode,
                AssetName = a.Name,
                CategoryName = a.CategoryName,
                BranchName = a.BranchName,
                CustodianName = a.CustodianName,
                Location = a.Location,
                InServiceDate = a.InServiceDate,
                UsefulLifeMonths = a.UsefulLifeMonths,
                Cost = cost,
                AccumulatedDepreciation = accum,
                BookValue = cost - accum,
                StatusText = a.DisposalDate <= asOf ? StatusText(a.Status, filter.Kind) : cost - accum <= 0 ? StatusText(AssetStatus.FullyDepreciated, filter.Kind) : "Running"
            };
        }).ToList();
    }

    public async Task<List<AssetScheduleRow>> GetScheduleAsync(AssetReportFilter filter, List<int> branchIds)
    {
        if (!branchIds.Any())
        {
            return new List<AssetScheduleRow>();
        }
        var firstMonth = new DateTime(filter.FromDate.Year, filter.FromDate.Month, 1);
        var lastMonth = new DateTime(filter.ToDate.Year, filter.ToDate.Month, 1);
        if (lastMonth < firstMonth)
        {
            throw new InvalidOperationException("The 'to' month is before the 'from' month.");
        }
        // Both ends count, so November through February of the next year gives 12 + 2 - 11 + 1 = 4
        // months.
        int monthCount = ((lastMonth.Year - firstMonth.Year) * 12) + lastMonth.Month - firstMonth.Month + 1;
        if (monthCount > 60)
        {
            throw new InvalidOperationException("Choose at most 60 months.");
        }
        // Last day of the last month, so every line dated within that month falls inside the
        // range.
        var rangeEnd = lastMonth.AddMonths(1).AddDays(-1);
        var assets = await AssetsAsync(filter, branchIds, rangeEnd);
        if (filter.Status != null)
        {
            // Filters on the stored status, not on any status as of the range.
            assets = assets.Where(a => a.Status == filter.Status).ToList();
        }
        if (!assets.Any())
        {
            return new List<AssetScheduleRow>();
        }

        // one query, sliced in memory; the last line at or before the window end gives the closing carrying amount.
        SqlQuery = @"
SELECT `AssetId`, `PeriodEnd`, `Amount`, `BookValue` FROM `TblAssetDepreciationLine`
WHERE `AssetId` IN @Ids AND `PeriodEnd` <= @To
ORDER BY `AssetId`, `PeriodEnd`;";
        // Lines are read whatever their RunId. Lines before the window are fetched too, because
        // the newest of them may supply the closing book value.
        var lines = (await GetDataListAsync<(int AssetId, DateTime PeriodEnd, decimal Amount, decimal BookValue)>(SqlQuery,
            new { Ids = assets.Select(a => a.Id).ToList(), To = rangeEnd })).ToLookup(l => l.AssetId);

        var result = new List<AssetScheduleRow>();
        foreach (var a in assets)
        {
            var months = new decimal[monthCount];
            foreach (var l in lines[a.Id])
            {
                // Month offset from the first month; earlier lines give a negative index and are
                // skipped. A line dated in the first month gives 0.
                int idx = ((l.PeriodEnd.Year - firstMonth.Year) * 12) + l.PeriodEnd.Month - firstMonth.Month;
                if (idx >= 0 && idx < monthCount)
                {
                    months[idx] += l.Amount;
                }
            }
            // ORDER BY keeps each asset's lines in PeriodEnd order, so the last is the newest on
            // or before the range end.
            var last = lines[a.Id].LastOrDefault();
            // With no lines, LastOrDefault yields a default tuple whose AssetId is 0, so the
            // fallback is cost less the opening accumulated depreciation.
            decimal bookAtEnd = last.AssetId == a.Id ? last.BookValue : a.Cost - a.OpeningAccumDep;
            // A line of zero amount dated in the window still keeps the asset in the result.
            if (months.All(m => m == 0m) && !lines[a.Id].Any(l => l.PeriodEnd >= firstMonth))
            {
                continue; // no depreciation line at all within the window
            }
            result.Add(new AssetScheduleRow
            {
                AssetId = a.Id,
                AssetCode = a.AssetCode,
                AssetName = a.Name,
                CategoryName = a.CategoryName,
                Months = months.ToList(),
                Total = months.Sum(),
                BookValueAtEnd = bookAtEnd
            });
        }
        return result;
    }

    public async Task<List<AssetMovementRow>> GetMovementAsync(AssetReportFilter filter, List<int> branchIds)
    {
        if (!branchIds.Any())
        {
            return new List<AssetMovementRow>();
        }
        var from = filter.FromDate.Date;
        var to = filter.ToDate.Date;
        if (to < from)
        {
            throw new InvalidOperationException("'To' date must be on or after 'From' date.");
        }
        // Assets entering service during the window are included so they can show as additions.
        var assets = await AssetsAsync(filter, branchIds, to);
        var ids = assets.Select(a => a.Id).ToList();

        // posted depreciation before the window and inside it, plus the adjustments.
        var postedBefore = await PostedAsync(ids, null, from.AddDays(-1));
        var postedWithin = await PostedAsync(ids, from, to);
        var adj = await AdjustmentsAsync(ids);

        var byCategory = new Dictionary<int, AssetMovementRow>();
        foreach (var a in assets)
        {
            // A null DisposalDate compares false, so assets still held are kept.
            if (a.DisposalDate < from)
            {
                continue; // already out before the window
            }
            if (!byCategory.TryGetValue(a.CategoryId, out var row))
            {
                byCategory[a.CategoryId] = row = new AssetMovementRow { CategoryId = a.CategoryId, CategoryName = a.CategoryName ?? "" };
            }
            // Only assets already in service before the window carry opening cost and opening
            // accumulated depreciation.
            bool began = a.InServiceDate < from;
            decimal accumBegin = (began
                ? (a.OpeningAsOfDate < from ? a.OpeningAccumDep : 0m) + postedBefore.GetValueOrDefault(a.Id) + CatchUp(a, adj, null, from.AddDays(-1))
                : 0m);
            decimal dep = postedWithin.GetValueOrDefault(a.Id) + CatchUp(a, adj, from, to);
            // An opening balance dated inside the window is reported as depreciation for this
            // period rather than as opening.
            decimal openDate = a.OpeningAsOfDate >= from && a.OpeningAsOfDate <= to ? a.OpeningAccumDep : 0m;
            decimal depForTheYear = dep + openDate;
            bool left = a.DisposalDate >= from && a.DisposalDate <= to;
            decimal costBegin = began ? CostOn(a, adj, from.AddDays(-1)) : 0m;
            decimal costEnd = CostOn(a, adj, to);
            if (began)
            {
                row.OpeningCost += costBegin;
                row.OpeningAccumDep += accumBegin;
            }
            // For a new asset this is its whole cost; for an older one it is only the net
            // adjustments in the window, which can be negative.
            row.Additions += costEnd - costBegin;
            row.DepreciationForPeriod += depForTheYear;
            if (left)
            {
                // A leaving asset takes out its full cost and all depreciation built up to the
                // window end.
                row.DisposalsCost += costEnd;
                row.DisposalsAccumDep += accumBegin + depForTheYear;
            }
        }

        foreach (var row in byCategory.Values)
        {
            // Example: opening 1000/300, no additions, depreciation 100, not disposed gives
            // closing 1000/400, and book value goes from 700 to 600.
            row.ClosingCost = row.OpeningCost + row.Additions - row.DisposalsCost;
            row.ClosingAccumDep = row.OpeningAccumDep + row.DepreciationForPeriod - row.DisposalsAccumDep;
            row.OpeningBookValue = row.OpeningCost - row.OpeningAccumDep;
            row.ClosingBookValue = row.ClosingCost - row.ClosingAccumDep;
        }
        // CategoryName was defaulted to "" so every row has a name to sort by.
        return byCategory.Values.OrderBy(r => r.CategoryName).ToList();
    }

    /// <summary>
    /// One posted adjustment: Amount moves cost, DepAdjustment moves accumulated depreciation.
    /// </summary>
    private class AdjRow
    {
        public int AssetId { get; set; }
        public DateTime AdjDate { get; set; }
        public decimal Amount { get; set; }
        public decimal DepAdjustment { get; set; }
    }

    /// <summary>
    /// One asset as read by AssetsAsync, carrying the joined category, branch and custodian names.
    /// </summary>
    private class AssetRow
    {
        public int Id { get; set; }
        public string AssetCode { get; set; } = "";
        public string Name { get; set; } = "";
        public int CategoryId { get; set; }
        public string? CategoryName { get; set; }
        public string? BranchName { get; set; }
        public string? CustodianName { get; set; }
        public string? Location { get; set; }
        public DateTime InServiceDate { get; set; }
        public int UsefulLifeMonths { get; set; }
        public decimal Cost { get; set; }
        public decimal OpeningAccumDep { get; set; }
        /// <summary>
        /// When null, the opening accumulated depreciation never counts in the register or as
        /// opening or period amounts in the movement report.
        /// </summary>
        public DateTime? OpeningAsOfDate { get; set; }
        public AssetStatus Status { get; set; }
        /// <summary>
        /// Null while the asset is held; every date comparison against it is then false.
        /// </summary>
        public DateTime? DisposalDate { get; set; }
    }
}
