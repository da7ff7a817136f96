using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using FiscalApp.Models;
using FiscalApp.Models.AssetModels;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.TransModels.PurchaseModels;

namespace FiscalApp.Lib.Helpers;

/// <summary>
/// Keeps the fixed assets a purchase bill registers in step with the bill. An approved bill's
/// fixed-asset lines (items of type 4 with an asset category) each register draft assets — one per
/// unit when the category says so — at the line's cost in the company's currency. Drafts follow every
/// edit of the bill; once an asset is active, the bill line behind it is locked except for a cost
/// correction of the bill (see <c>IAssetAdjustmentRepository.ApplyBillCostsAsync</c>).
/// </summary>
public static class FixedAssetBillSync
{
    /// <summary>A bill line with active (non-draft) assets: what it was bought at and how.</summary>
    public class ActiveAssetLine
    {
        public int DetailId { get; set; }
        public int ItemId { get; set; }
        public decimal Qty { get; set; }
        /// <summary>The line's taxable amount in the company's currency.</summary>
        public decimal BaseCost { get; set; }
    }

    private class AssetLine
    {
        public int DetailId { get; set; }
        public int ItemId { get; set; }
        public string ItemName { get; set; } = "";
        public decimal Qty { get; set; }
        public decimal BaseCost { get; set; }
        public int CategoryId { get; set; }
        public int? AccIdAsset { get; set; }
        public int? AccIdAccumDep { get; set; }
        public int? AccIdDepExpense { get; set; }
        public int DepMethod { get; set; }
        public int UsefulLifeMonths { get; set; }
        public decimal ResidualPercent { get; set; }
        public int FirstMonthRule { get; set; }
        public bool OnePerUnit { get; set; }
    }

    /// <summary>
    /// BaseCost is the taxable amount times the exchange rate, with a 0 or null rate read as 1. For
    /// example, 1000.00 at 3.75 gives 3750.0000. Only lines with at least one non-draft asset are
    /// returned.
    /// </summary>
    private const string ActiveLinesSql = @"
SELECT bd.`Id` AS DetailId, bd.`ItemId`, bd.`Qty`, ROUND(bd.`LineTaxableAmount` * COALESCE(NULLIF(bm.`ExchangeRate`, 0), 1), 4) AS BaseCost
FROM `TblBillDetail` bd
INNER JOIN `TblBillMaster` bm ON bm.`Id` = bd.`BillId`
WHERE bd.`BillId` = @BillId
  AND EXISTS (SELECT 1 FROM `TblFixedAsset` f WHERE f.`SourceBillDetailId` = bd.`Id` AND f.`Status` <> @Draft);";

    /// <summary>The bill's lines that have active assets, keyed by bill detail id.</summary>
    public static async Task<Dictionary<int, ActiveAssetLine>> ActiveLinesAsync(IDbConnection cn, IDbTransaction transaction, int billId)
    {
        var rows = await cn.QueryAsync<ActiveAssetLine>(ActiveLinesSql, new { BillId = billId, Draft = (int)AssetStatus.Draft }, transaction);
        return rows.ToDictionary(r => r.DetailId);
    }

    /// <summary>
    /// A cost correction may change what an active asset's bill line cost, never which item it bought or
    /// how many: each such line must stay on the bill with its item and quantity, and the bill must stay approved.
    /// </summary>
    public static void EnsureActiveLinesKept(IEnumerable<(int Id, int ItemId, decimal Qty)> lines, bool stillApproved,
        Dictionary<int, ActiveAssetLine> active)
    {
        if (active == null || active.Count == 0) return;
        if (!stillApproved)
            throw new InvalidOperationException("This bill has active fixed assets; it cannot be taken back to draft.");

        // Lines without a positive Id can never match an active line. A duplicated positive Id
        // makes ToDictionary throw.
        var byId = lines.Where(l => l.Id > 0).ToDictionary(l => l.Id);
        foreach (var a in active.Values)
        {
            if (!byId.TryGetValue(a.DetailId, out var line))
                throw new InvalidOperationException("A bill line with active fixed assets cannot be removed. Dispose of the assets instead.");
            // Decimal equality ignores scale, so a quantity of 2 and 2.00 count as the same.
            if (line.ItemId != a.ItemId || line.Qty != a.Qty)
                throw new InvalidOperationException("The item and quantity of a bill line with active fixed assets cannot change; only its amount can be corrected.");
        }
    }

    /// <summary>Refuses to change a bill whose fixed assets are already active.</summary>
    public static async Task EnsureBillEditableAsync(IDbConnection cn, IDbTransaction transaction, int billId, string action)
    {
        // At most ten codes are listed, by Id, so the message stays short.
        var codes = (await cn.QueryAsync<string>(
            "SELECT `AssetCode` FROM `TblFixedAsset` WHERE `SourceBillId` = @BillId AND `Status` <> @Draft ORDER BY `Id` LIMIT 10;",
            new { BillId = billId, Draft = (int)AssetStatus.Draft }, transaction)).ToList();
        if (codes.Any())
            throw new InvalidOperationException(
                $"This bill cannot be {action} because fixed asset(s) {string.Join(", ", codes)} registered from it are already active. " +
                "Correct the bill's cost instead, or dispose of the assets first.");
    }

    /// <summary>The next free asset code for a prefix ("FA" fixed assets, "PP" prepaid expenses): PREFIX-0001, PREFIX-0002, ...</summary>
    public static async Task<string> NextAssetCodeAsync(IDbConnection cn, IDbTransaction? transaction, string prefix)
    {
        // SUBSTRING is 1-based, so Start skips the prefix and its hyphen: for "FA" it starts at 4,
        // and "FA-0012" yields 12. The REGEXP leaves out codes whose tail is not all digits.
        int last = await cn.ExecuteScalarAsync<int>(@"
SELECT COALESCE(MAX(CAST(SUBSTRING(`AssetCode`, @Start) AS UNSIGNED)), 0)
FROM `TblFixedAsset`
WHERE `AssetCode` LIKE CONCAT(@Prefix, '-%') AND SUBSTRING(`AssetCode`, @Start) REGEXP '^[0-9]+$';",
            new { Prefix = prefix, Start = prefix.Length + 2 }, transaction);
        // D4 pads to at least four digits: 12 becomes "FA-0013" on the next call, and 9999 becomes
        // "FA-10000".
        return $"{prefix}-{last + 1:D4}";
    }

    /// <summary>Removes every draft asset the bill registered (on cancellation).</summary>
    public static async Task RemoveDraftsAsync(IDbConnection cn, IDbTransaction transaction, int billId)
    {
        await cn.ExecuteAsync("DELETE FROM `TblFixedAsset` WHERE `SourceBillId` = @BillId AND `Status` = @Draft;",
            new { BillId = billId, Draft = (int)AssetStatus.Draft }, transaction);
    }

    /// <summary>
    /// Brings the bill's draft assets in line with its fixed-asset lines: an approved bill has, per line,
    /// one draft (or one per unit) sharing the line's cost; a draft bill has none. Lines with active assets
    /// are left as they are — their cost moves only through a cost correction
    /// (<paramref name="activeCostCorrected"/>), otherwise the bill may not touch them.
    /// </summary>
    public static async Task SyncDraftsAsync(IDbConnection cn, IDbTransaction transaction, int billId, int? userId, bool activeCostCorrected)
    {
        var bill = await cn.QuerySingleOrDefaultAsync<(int Status, int BranchId, int VendorId, DateTime VchDateTime, string FullVchNo)>(
            "SELECT `Status`, `BranchId`, `VendorId`, `VchDateTime`, `FullVchNo` FROM `TblBillMaster` WHERE `Id` = @Id;",
            new { Id = billId }, transaction);
        // When the bill is not found, the default tuple has a null FullVchNo, so nothing is done.
        // A bill row with a null FullVchNo is skipped in the same way.
        if (bill.FullVchNo == null) return;

        // Only drafts are deleted, so assets that are already active stay on a bill that is no
        // longer approved.
        if (bill.Status != (int)BillStatus.Approved)
        {
            await RemoveDraftsAsync(cn, transaction, billId);
            return;
        }

        // The inner joins keep only lines whose item is of the fixed-asset type and has a
        // category. LineNo order makes new asset codes follow the bill's line order.
        var lines = (await cn.QueryAsync<AssetLine>(@"
SELECT bd.`Id` AS DetailId, bd.`ItemId`, i.`ItemName`, bd.`Qty`,
       ROUND(bd.`LineTaxableAmount` * COALESCE(NULLIF(bm.`ExchangeRate`, 0), 1), 4) AS BaseCost,
       ac.`Id` AS CategoryId, ac.`AccIdAsset`, ac.`AccIdAccumDep`, ac.`AccIdDepExpense`, ac.`DepMethod`, ac.`UsefulLifeMonths`,
       ac.`ResidualPercent`, ac.`FirstMonthRule`, ac.`OnePerUnit`
FROM `TblBillDetail` bd
INNER JOIN `TblBillMaster` bm ON bm.`Id` = bd.`BillId`
INNER JOIN `TblItem` i ON i.`ItemId` = bd.`ItemId` AND i.`TypeId` = @FixedAsset
INNER JOIN `TblAssetCategory` ac ON ac.`Id` = i.`AssetCategoryId`
WHERE bd.`BillId` = @BillId
ORDER BY bd.`LineNo`, bd.`Id`;", new { BillId = billId, FixedAsset = ItemTypeValues.FixedAsset }, transaction)).ToList();

        // Drafts of lines that are gone, or no longer buy a fixed asset.
        await cn.ExecuteAsync(@"
DELETE FROM `TblFixedAsset`
WHERE `SourceBillId` = @BillId AND `Status` = @Draft AND (`SourceBillDetailId` IS NULL OR `SourceBillDetailId` NOT IN @DetailIds);",
            new { BillId = billId, Draft = (int)AssetStatus.Draft, DetailIds = lines.Select(l => l.DetailId).DefaultIfEmpty(0).ToList() }, transaction);

        foreach (var line in lines)
        {
            var assets = (await cn.QueryAsync<(int Id, int Status)>(
                "SELECT `Id`, `Status` FROM `TblFixedAsset` WHERE `SourceBillDetailId` = @Id ORDER BY `Id`;",
                new { Id = line.DetailId }, transaction)).ToList();
            // A line with any non-draft asset is left as it is. Outside a cost correction,
            // EnsureBillEditableAsync refuses the change when the bill has active assets.
            if (assets.Any(a => a.Status != (int)AssetStatus.Draft))
            {
                if (!activeCostCorrected)
                    await EnsureBillEditableAsync(cn, transaction, billId, "changed");
                continue;
            }

            // One asset per whole unit, with a minimum of one: Qty 2.5 gives 2 and Qty 0.5 gives
            // 1.
            int count = line.OnePerUnit ? Math.Max(1, (int)Math.Floor(line.Qty)) : 1;
            // Each share is rounded to 2 places, and the last asset takes the remainder so the
            // costs add up to BaseCost exactly. For example, 1000.00 over 3 gives 333.33, 333.33
            // and 333.34.
            decimal each = Math.Round(line.BaseCost / count, 2);
            var drafts = assets.Select(a => a.Id).ToList();
            for (int i = 0; i < count; i++)
            {
                decimal cost = i == count - 1 ? line.BaseCost - each * (count - 1) : each;
                // The residual comes from each asset's own cost: 333.34 at 10% gives 33.33.
                decimal residual = Math.Round(cost * line.ResidualPercent / 100m, 2);
                // Existing drafts are reused in Id order and keep their codes. Only the missing
                // ones are inserted.
                if (i < drafts.Count)
                {
                    await cn.ExecuteAsync(@"
UPDATE `TblFixedAsset` SET `Cost` = @Cost, `ResidualValue` = @Residual, `VendorId` = @VendorId, `BranchId` = @BranchId,
    `PurchaseDate` = @PurchaseDate, `UserIdModify` = @UserId
WHERE `Id` = @Id;",
                        new { Cost = cost, Residual = residual, bill.VendorId, bill.BranchId, PurchaseDate = bill.VchDateTime.Date, UserId = userId, Id = drafts[i] },
                        transaction);
                    continue;
                }

                // The code is fetched for each insert, inside the transaction, so it sees the code
                // the previous iteration inserted.
                string code = await NextAssetCodeAsync(cn, transaction, "FA");
                // InServiceDate starts as the purchase date. When count > 1, names are numbered,
                // for example "Item (2/3)".
                await cn.ExecuteAsync(@"
INSERT INTO `TblFixedAsset`
(`Kind`, `AssetCode`, `Name`, `CategoryId`, `BranchId`, `VendorId`, `SourceType`, `SourceBillId`, `SourceBillDetailId`,
 `SourceRefType`, `SourceRefTrId`, `PurchaseDate`, `InServiceDate`, `Cost`, `ResidualValue`, `DepMethod`, `UsefulLifeMonths`, `FirstMonthRule`,
 `AccIdAsset`, `AccIdAccumDep`, `AccIdDepExpense`, `Status`, `UserIdAdd`)
VALUES
(@Kind, @AssetCode, @Name, @CategoryId, @BranchId, @VendorId, @SourceType, @BillId, @DetailId,
 'Bill', @BillId, @PurchaseDate, @PurchaseDate, @Cost, @Residual, @DepMethod, @UsefulLifeMonths, @FirstMonthRule,
 @AccIdAsset, @AccIdAccumDep, @AccIdDepExpense, @Draft, @UserId);",
                    new
                    {
                        Kind = (int)AssetKind.FixedAsset,
                        AssetCode = code,
                        Name = count > 1 ? $"{line.ItemName} ({i + 1}/{count})" : line.ItemName,
                        line.CategoryId,
                        bill.BranchId,
                        bill.VendorId,
                        SourceType = (int)AssetSourceType.FromPurchaseBill,
                        BillId = billId,
                        line.DetailId,
                        PurchaseDate = bill.VchDateTime.Date,
                        Cost = cost,
                        Residual = residual,
                        line.DepMethod,
                        line.UsefulLifeMonths,
                        line.FirstMonthRule,
                        line.AccIdAsset,
                        line.AccIdAccumDep,
                        line.AccIdDepExpense,
                        Draft = (int)AssetStatus.Draft,
                        UserId = userId
                    }, transaction);
            }

            // Drafts beyond the count the line now needs.
            if (drafts.Count > count)
                await cn.ExecuteAsync("DELETE FROM `TblFixedAsset` WHERE `Id` IN @Ids;", new { Ids = drafts.Skip(count).ToList() }, transaction);
        }
    }
}
