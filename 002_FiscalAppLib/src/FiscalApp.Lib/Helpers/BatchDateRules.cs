/*
 * Works out a stock batch's expiry, best-before and alert dates from the item's day counts in
 * TblItem. GetItemConfigAsync loads the counts and Resolve picks the expiry for a new entry. Both
 * Resolve and UpdateBatchExpiryAsync pass the expiry through DerivedDates, so the other two dates
 * are counted back the same way on both paths.
 */
using System.Data;
using Dapper;

namespace FiscalApp.Lib.Helpers;

// Single source of truth for derived production/expiry date-driven masters.
public static class BatchDateRules
{
    public record ItemBatchDateConfig(
        int DefaultExpiryDayCount,
        int DefaultBestBeforeDayCount,
        int DefaultAlertDayCount);

    public static async Task<ItemBatchDateConfig> GetItemConfigAsync(
        IDbConnection cn, IDbTransaction? transaction, int itemId)
    {
        // When the item row is missing, Dapper returns the default tuple, so all three counts are
        // zero. That means no default expiry, and best-before and alert both equal the expiry.
        var row = await cn.QuerySingleOrDefaultAsync<(int DefaultExpiryDayCount, int DefaultBestBeforeDayCount, int DefaultAlertDayCount)>(
            @"
SELECT `DefaultExpiryDayCount`, `DefaultBestBeforeDayCount`, `DefaultAlertDayCount`
FROM `TblItem` WHERE `ItemId` = @ItemId;", new { ItemId = itemId }, transaction);

        return new ItemBatchDateConfig(
            row.DefaultExpiryDayCount,
            row.DefaultBestBeforeDayCount,
            row.DefaultAlertDayCount);
    }

    public static (DateTime? ExpiryDate, DateTime? BestBeforeDate, DateTime? AlertDate) Resolve(
        DateTime? enteredExpiryDate, DateTime transactionDate, ItemBatchDateConfig config)
    {
        // An entered expiry wins and loses its time part. Otherwise a positive
        // DefaultExpiryDayCount counts from the transaction day, e.g. day T with 30 gives T+30. A
        // count of zero or less leaves no expiry.
        var expiry = enteredExpiryDate.HasValue
            ? (DateTime?)enteredExpiryDate.Value.Date
            : (config.DefaultExpiryDayCount > 0
                ? (DateTime?)transactionDate.Date.AddDays(config.DefaultExpiryDayCount)
                : null);

        var (bb, alert) = DerivedDates(expiry, config);

        return (expiry, bb, alert);
    }

    // Recomputes after a manual edit; single UPDATE.
    public static async Task<int> UpdateBatchExpiryAsync(
        IDbConnection cn, IDbTransaction? transaction, int itemId, string batchNumber, DateTime? expiryDate)
    {
        // Unlike Resolve, a null expiry is not defaulted here and clears all three dates. The
        // UPDATE touches every ledger row of the item's batch and returns how many rows changed.
        var config = await GetItemConfigAsync(cn, transaction, itemId);

        DateTime? expiry = expiryDate?.Date;
        var (bb, alert) = DerivedDates(expiry, config);

        return await cn.ExecuteAsync(@"
UPDATE `TblStockLedger`
SET `ExpiryDate` = @ExpiryDate, `BestBeforeDate` = @BestBeforeDate, `AlertDate` = @AlertDate
WHERE `ItemId` = @ItemId AND `BatchNumber` = @BatchNumber;",
            new { ExpiryDate = expiry, BestBeforeDate = bb, AlertDate = alert, ItemId = itemId, BatchNumber = batchNumber },
            transaction);
    }

    // Null expiry -> null/null.
    public static (DateTime? BestBeforeDate, DateTime? AlertDate) DerivedDates(DateTime? expiryDate, ItemBatchDateConfig config)
    {
        // Counts back from the expiry. With expiry T+30, a best-before count of 5 and an alert
        // count of 10 give T+25 and T+20.
        DateTime? bb = expiryDate?.AddDays(-config.DefaultBestBeforeDayCount);
        DateTime? alert = expiryDate?.AddDays(-config.DefaultAlertDayCount);
        return (bb, alert);
    }
}
