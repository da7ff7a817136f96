/*
 * Stops credit-pool rows from attaching themselves to a new document that reuses the Id of a
 * deleted one. On save, callers pass the new Id to DetachForNewDocumentAsync, which copies
 * matching credit or usage rows into TblCreditLeftoverLog and then negates their document Id.
 * RepairAsync later runs the same log-then-negate sequence over whole pools, judging each row
 * against its document's party and creation time. Both paths depend on the log row being written
 * before the pool row is changed, because the updates only touch rows that have a 'Detached' log
 * entry or were just logged.
 */
using System.Data;
using Dapper;
using FiscalApp.Models;

namespace FiscalApp.Lib.Helpers;

/// <summary>
/// Guards the "source is a document primary key" design of the credit pools
/// (<c>TblCustomerCredit</c>/<c>TblVendorCredit</c>).
/// A fresh invoice/payment/refund row can reuse the Id of a deleted document row,
/// which resurrects credits that were created against - and paid with - that deleted document.
/// On save, leftover pool rows already carrying the id are detached: negated to a
/// negative sentinel id, with a before-state copy recorded in <c>TblCreditLeftoverLog</c>.
/// </summary>
public static class CreditLeftoverGuard
{
    /// <summary>
    /// One credit pool: the credit table, its usage table, the party column found in both the pool
    /// and its document tables, and the document tables keyed by the SourceType or UsageType value
    /// that points at them.
    /// </summary>
    private sealed record Pool(
        string CreditTable,
        string UsageTable,
        string PartyColumn,
        (int Kind, string Table)[] Sources,
        (int Kind, string Table)[] Targets);

    // SourceType 1 = CustomerPayment, 2 = CreditNote
    private static readonly Pool Customer = new(
        "TblCustomerCredit",
        "TblCustomerCreditUsage",
        "CustomerId",
        new[] { (1, "TblCustomerPaymentMaster"), (2, "TblCreditNoteMaster") },
        new[] { (1, "TblCustomerPaymentMaster"), (2, "TblCustomerCreditRefund") });

    // SourceType 1 = VendorPayment, 2 = VendorCreditNote
    private static readonly Pool Vendor = new(
        "TblVendorCredit",
        "TblVendorCreditUsage",
        "VendorId",
        new[] { (1, "TblVendorPaymentMaster"), (2, "TblVendorCreditMaster") },
        new[] { (1, "TblVendorPaymentMaster"), (2, "TblVendorCreditRefund") });

    /// <summary>Detaches credits/usages pointing at the given customer document Id (if it is about to be written).</summary>
    public static Task ClearForNewCustomerDocumentAsync(IDbConnection cn, IDbTransaction? transaction,
        int newId, CreditSourceType? sourceType = null, CustomerCreditUsageType? targetUsageType = null)
        => DetachForNewDocumentAsync(cn, transaction, Customer, newId, (int?)sourceType, (int?)targetUsageType);

    /// <summary>
    /// The vendor counterpart of ClearForNewCustomerDocumentAsync; sourceType has no default, but
    /// passing null still skips the credit side.
    /// </summary>
    public static Task ClearForNewVendorDocumentAsync(IDbConnection cn, IDbTransaction? transaction,
        int newId, VendorCreditSourceType? sourceType, VendorCreditUsageType? usageType = null)
        => DetachForNewDocumentAsync(cn, transaction, Vendor, newId, (int?)sourceType, (int?)usageType);

    /// <summary>
    /// Handles the credit side and then the usage side independently; a null kind skips that side,
    /// so a caller can detach sources, targets or both for the same Id.
    /// </summary>
    private static async Task DetachForNewDocumentAsync(IDbConnection cn, IDbTransaction? transaction,
        Pool pool, int newId, int? sourceType, int? usageType)
    {
        // Zero or negative Ids are never document Ids here; negative ones are the detached
        // sentinels.
        if (newId <= 0) return;

        // Count first so the log insert and update are only issued when some row actually carries
        // the Id.
        var inPool = sourceType != null;
        if (inPool)
            inPool = await cn.ExecuteScalarAsync<int>(
                $"SELECT COUNT(*) FROM `{pool.CreditTable}` WHERE `SourceType` = @Kind AND `SourceTrId` = @Id;",
                new { Kind = sourceType!.Value, Id = newId }, transaction) > 0;

        if (inPool)
        {
            // The same Reason text is written for every row detached this way.
            var args = new { Kind = sourceType!.Value, Id = newId, Reason = "A new document reused this Id" };

            // Copies each matching credit row's before-state, including RemainingAmount, into the
            // log; an existing log row for the same pool row is overwritten to 'Detached'.
            var logged = await cn.ExecuteAsync($"""
                INSERT INTO `TblCreditLeftoverLog`
                (`PoolTable`, `RowId`, `PartyId`, `RefKind`, `OriginalTrId`, `Amount`, `OriginalRemainingAmount`, `RowCreatedAt`, `Reason`, `Action`)
                SELECT '{pool.CreditTable}', c.`Id`, c.`{pool.PartyColumn}`, c.`SourceType`, c.`SourceTrId`, c.`Amount`, c.`RemainingAmount`, c.`CreatedAt`, @Reason, 'Detached'
                FROM `{pool.CreditTable}` c
                WHERE c.`SourceType` = @Kind AND c.`SourceTrId` = @Id
                ON DUPLICATE KEY UPDATE `Action` = 'Detached', `Reason` = VALUES(`Reason`);
                """, args, transaction);

            // The Id is negated instead of the row being deleted, so 57 becomes -57 and no longer
            // matches document 57, while the zeroed RemainingAmount keeps it out of any pool
            // balance.
            if (logged > 0)
                await cn.ExecuteAsync($"""
                    UPDATE `{pool.CreditTable}` SET `SourceTrId` = -`SourceTrId`, `RemainingAmount` = 0
                    WHERE `SourceType` = @Kind AND `SourceTrId` = @Id;
                    """, args, transaction);
        }

        // Usage rows carry the new document as their target, not their source.
        inPool = usageType != null;
        if (inPool)
            inPool = await cn.ExecuteScalarAsync<int>(
                $"SELECT COUNT(*) FROM `{pool.UsageTable}` WHERE `UsageType` = @Kind AND `TargetTrId` = @Id;",
                new { Kind = usageType!.Value, Id = newId }, transaction) > 0;

        if (inPool)
        {
            var args2 = new { Kind = usageType!.Value, Id = newId, Reason = "A new document reused this Id" };

            // Party comes from the owning credit row through a LEFT JOIN, so a usage whose credit
            // row is gone is still logged, with a null PartyId.
            var logged = await cn.ExecuteAsync($"""
                INSERT INTO `TblCreditLeftoverLog`
                (`PoolTable`, `RowId`, `PartyId`, `RefKind`, `OriginalTrId`, `Amount`, `RowCreatedAt`, `Reason`, `Action`)
                SELECT '{pool.UsageTable}', u.`Id`, c.`{pool.PartyColumn}`, u.`UsageType`, u.`TargetTrId`, u.`Amount`, u.`CreatedAt`, @Reason, 'Detached'
                FROM `{pool.UsageTable}` u
                LEFT JOIN `{pool.CreditTable}` c ON c.`Id` = u.`CreditId`
                WHERE u.`UsageType` = @Kind AND u.`TargetTrId` = @Id
                ON DUPLICATE KEY UPDATE `Action` = 'Detached', `Reason` = VALUES(`Reason`);
                """, args2, transaction);

            // Only TargetTrId is negated; the usage Amount and its CreditId link are left
            // unchanged.
            if (logged > 0)
                await cn.ExecuteAsync($"""
                    UPDATE `{pool.UsageTable}` SET `TargetTrId` = -`TargetTrId`
                    WHERE `UsageType` = @Kind AND `TargetTrId` = @Id;
                    """, args2, transaction);
        }
    }

    /// <summary>
    /// Startup repair for installs that already carry leftover rows from the collided
    /// documents: detaches rows whose source (or target) document no longer exists,
    /// belongs to another party or was created after the pool row, and marks usages by
    /// current documents for review.
    /// Returns (rows detached, usages left for review).
    /// </summary>
    public static async Task<(int CreditsDetached, int UsagesDetached)> RepairAsync(IDbConnection cn)
    {
        // detached sums credit and usage rows detached across both pools; review counts usages
        // still marked for review.
        var detached = 0;
        var review = 0;
        // Each pool is repaired in its own transaction, so a failure in the vendor pool leaves the
        // customer pool's committed work in place.
        foreach (var pool in new[] { Customer, Vendor })
        {
            var (d, r) = await RepairPoolAsync(cn, pool);
            detached += d;
            review += r;
        }
        return (detached, review);
    }

    /// <summary>UNION-ALL document Id -> party check for one pool's party column.</summary>
    private static string DocumentUnion(string partyColumn, (int Kind, string Table)[] docs)
        => string.Join(" UNION ALL ", docs.Select(d =>
            $"SELECT {d.Kind} AS Kind, `Id`, `{partyColumn}` AS PartyId, `CreatedAt` FROM `{d.Table}`"));

    /// <summary>
    /// Requires an open connection because it starts its own transaction on cn.
    /// </summary>
    private static async Task<(int Detached, int Review)> RepairPoolAsync(IDbConnection cn, Pool pool)
    {
        using var tx = cn.BeginTransaction();
        try
        {
            // Logs each live credit row whose source document is missing, belongs to another
            // party, or was created more than one day after the credit row. For example, a credit
            // created on the 1st whose source has a CreatedAt on the 3rd is logged; one on the
            // 2nd, inside the one-day grace, is kept. The CASE tests run in that order, so the
            // first failing test gives the reason.
            await cn.ExecuteAsync($"""
                INSERT INTO `TblCreditLeftoverLog`
                (`PoolTable`, `RowId`, `PartyId`, `RefKind`, `OriginalTrId`, `Amount`, `OriginalRemainingAmount`, `RowCreatedAt`, `Reason`, `Action`)
                SELECT '{pool.CreditTable}', c.`Id`, c.`{pool.PartyColumn}`, c.`SourceType`, c.`SourceTrId`, c.`Amount`, c.`RemainingAmount`, c.`CreatedAt`,
                       CASE WHEN src.`Id` IS NULL THEN 'Source document missing'
                            WHEN src.PartyId <> c.`{pool.PartyColumn}` THEN 'Source belongs to another party'
                            ELSE 'Source created after the credit row (reused Id)' END,
                       'Detached'
                FROM `{pool.CreditTable}` c
                LEFT JOIN ({DocumentUnion(pool.PartyColumn, pool.Sources)}) src ON src.Kind = c.`SourceType` AND src.`Id` = c.`SourceTrId`
                WHERE c.`SourceTrId` > 0
                  AND (src.`Id` IS NULL OR src.PartyId <> c.`{pool.PartyColumn}` OR src.`CreatedAt` > c.`CreatedAt` + INTERVAL 1 DAY)
                ON DUPLICATE KEY UPDATE `Action` = 'Detached', `Reason` = VALUES(`Reason`);
                """, null, tx, commandTimeout: 600);

            // Negates every live credit row that has a 'Detached' log entry, including entries
            // written earlier by DetachForNewDocumentAsync, and returns how many rows changed.
            var detached = await cn.ExecuteAsync($"""
                UPDATE `{pool.CreditTable}` c
                JOIN `TblCreditLeftoverLog` l ON l.`PoolTable` = '{pool.CreditTable}' AND l.`RowId` = c.`Id` AND l.`Action` = 'Detached'
                SET c.`SourceTrId` = -c.`SourceTrId`, c.`RemainingAmount` = 0
                WHERE c.`SourceTrId` > 0;
                """, null, tx, commandTimeout: 600);

            // Usages are picked up either because their credit was just detached (negative
            // SourceTrId) or because their own target fails the same missing, party or one-day
            // checks. A target failure gives 'Detached'. A usage whose only problem is its
            // detached credit gives 'Review', and the insert's duplicate-key update overwrites an
            // existing entry's Action with the new verdict.
            await cn.ExecuteAsync($"""
                INSERT INTO `TblCreditLeftoverLog`
                (`PoolTable`, `RowId`, `PartyId`, `RefKind`, `OriginalTrId`, `Amount`, `RowCreatedAt`, `Reason`, `Action`)
                SELECT '{pool.UsageTable}', u.`Id`, c.`{pool.PartyColumn}`, u.`UsageType`, u.`TargetTrId`, u.`Amount`, u.`CreatedAt`,
                       CASE WHEN t.`Id` IS NULL THEN 'Target document missing'
                            WHEN t.PartyId <> c.`{pool.PartyColumn}` THEN 'Target belongs to another party'
                            WHEN t.`CreatedAt` > u.`CreatedAt` + INTERVAL 1 DAY THEN 'Target created after the usage row (reused Id)'
                            ELSE 'A current document used a leftover credit - check it' END,
                       CASE WHEN t.`Id` IS NULL OR t.PartyId <> c.`{pool.PartyColumn}` OR t.`CreatedAt` > u.`CreatedAt` + INTERVAL 1 DAY
                            THEN 'Detached' ELSE 'Review' END
                FROM `{pool.UsageTable}` u
                JOIN `{pool.CreditTable}` c ON c.`Id` = u.`CreditId`
                LEFT JOIN ({DocumentUnion(pool.PartyColumn, pool.Targets)}) t ON t.Kind = u.`UsageType` AND t.`Id` = u.`TargetTrId`
                WHERE u.`TargetTrId` > 0
                  AND (c.`SourceTrId` < 0 OR t.`Id` IS NULL OR t.PartyId <> c.`{pool.PartyColumn}` OR t.`CreatedAt` > u.`CreatedAt` + INTERVAL 1 DAY)
                ON DUPLICATE KEY UPDATE `Action` = VALUES(`Action`), `Reason` = VALUES(`Reason`);
                """, null, tx, commandTimeout: 600);

            // Only the target side of a usage is detached.
            var usagesDetached = await cn.ExecuteAsync($"""
                UPDATE `{pool.UsageTable}` u
                JOIN `TblCreditLeftoverLog` l ON l.`PoolTable` = '{pool.UsageTable}' AND l.`RowId` = u.`Id` AND l.`Action` = 'Detached'
                SET u.`TargetTrId` = -u.`TargetTrId`
                WHERE u.`TargetTrId` > 0;
                """, null, tx, commandTimeout: 600);
            // detached now includes both negated credit rows and negated usage rows.
            detached += usagesDetached;

            // Counts only review entries whose usage is still live, so entries for usages that
            // were later negated are not counted.
            var review = await cn.ExecuteScalarAsync<int>($"""
                SELECT COUNT(*) FROM `TblCreditLeftoverLog` l
                JOIN `{pool.UsageTable}` u ON u.`Id` = l.`RowId`
                WHERE l.`PoolTable` = '{pool.UsageTable}' AND l.`Action` = 'Review' AND u.`TargetTrId` > 0;
                """, null, tx);

            tx.Commit();
            return (detached, review);
        }
        catch
        {
            // Undoes the pool's log inserts and negations together so the log and pool never
            // disagree, then rethrows to the caller.
            tx.Rollback();
            throw;
        }
    }
}
