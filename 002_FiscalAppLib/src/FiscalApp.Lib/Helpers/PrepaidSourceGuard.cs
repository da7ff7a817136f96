/*
 * Guards the link between prepaid expenses and the bill, expense or journal voucher recorded as
 * their source. It compares what those prepaid lines register with what the document's journal
 * entries actually debit to each prepaid account. LinkedAsync reads the registered lines with
 * their net cost, and NetDebitAsync sums the document's debits less credits on one account.
 * EnsureCoveredAsync runs after a document changes, inside the caller's transaction, and throws
 * when any account would fall short. AvailableAsync gives the room left for one line, and
 * SourceLinesAsync lists, for a document found by number, each prepaid account it debited and how
 * much is already registered.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using FiscalApp.Models.AssetModels;

namespace FiscalApp.Lib.Helpers;

/// <summary>
/// The documents that may be registered as the source of a prepaid expense: bills, expenses and
/// journal vouchers, the documents that can debit a prepaid account.
/// </summary>
public static class PrepaidSourceGuard
{
    /// <summary>
    /// The three document types accepted as a source; SourceLinesAsync and DocTypeText match the
    /// same strings, and SourceLinesAsync rejects any other.
    /// </summary>
    public static readonly string[] RefTypes = { "Bill", "Expense", "JournalVoucher" };

    // Every prepaid line registered as coming from a document, with its cost less its active
    // adjustments — adjustments whose offset went back to the line's own asset account excluded.
    private const string LinkedSql =
        @"
SELECT f.`Id`, f.`AssetCode`, f.`SourceAccId`,
       f.`Cost` - COALESCE((SELECT SUM(a.`Amount`) FROM `" + nameof(DbTable.TblAssetAdjustment) + @"` a
                            WHERE a.`AssetId` = f.`Id` AND a.`Status` = 1 AND NOT (a.`AdjType` = 2 AND a.`OffsetAccId` = f.`AccIdAsset`)), 0) AS Linked
FROM `" + nameof(DbTable.TblFixedAsset) + @"` f
WHERE f.`Kind` = 2 AND f.`SourceType` = 3 AND f.`SourceRefType` = @RefType AND f.`SourceRefTrId` = @RefTrId";

    /// <summary>
    /// Row shape for LinkedSql: Linked is the line's cost less the adjustments the query counts.
    /// When SourceAccId is null, the line has no source account, and none of the account
    /// comparisons below include it.
    /// </summary>
    private class LinkedRow
    {
        public int Id { get; set; }
        public string AssetCode { get; set; } = "";
        public int? SourceAccId { get; set; }
        public decimal Linked { get; set; }
    }

    /// <summary>
    /// Refuse any change to a document where it would leave it registered for more prepaid than it now
    /// carries. Call it AFTER applying the change, with the same transaction.
    /// </summary>
    public static async Task EnsureCoveredAsync(System.Data.IDbConnection cn,
        System.Data.IDbTransaction transaction, string refType, int refTrId)
    {
        // Registered lines are grouped by the prepaid account they were taken from, because each
        // account is checked on its own against the document's net debit on it.
        var linked = (await LinkedAsync(cn, transaction, refType, refTrId)).ToList();
        foreach (var g in linked.Where(l => l.SourceAccId.HasValue).GroupBy(l => l.SourceAccId!.Value))
        {
            var needed = g.Sum(l => l.Linked);
            var net = await NetDebitAsync(cn, transaction, refType, refTrId, g.Key);
            // Half a cent of tolerance absorbs rounding. With needed 1,000.00, a net of 999.996
            // passes because 1,000.001 is not below 1,000. A net of 999.99 fails because 999.995
            // is below it.
            if (net + 0.005m < needed)
            {
                // The message names at most ten asset codes and shows a negative net as 0.00.
                throw new System.InvalidOperationException(
                    $"This document is the source of prepaid expense(s) {string.Join(", ", g.Select(l => l.AssetCode).Take(10))}, " +
                    $"which need {needed:N2} on their prepaid account; after this change it would carry {System.Math.Max(net, 0m):N2}. " +
                    "Change or end those prepaid expenses first.");
            }
        }
    }

    /// <summary>
    /// How much of the document's prepaid account is left for one line, net of what its other lines
    /// (all but <paramref name="excludeAssetId"/>) already register. The guard on a single line alone
    /// would let two lines together exceed the account.
    /// </summary>
    public static async Task<decimal> AvailableAsync(System.Data.IDbConnection cn, System.Data.IDbTransaction transaction,
        string refType, int refTrId, int accId, int excludeAssetId)
    {
        // Example: the account carries a net debit of 1,200 and two other lines register 300 and
        // 200, so this line may take 700; the result goes negative when the other lines already
        // exceed the account.
        var net = await NetDebitAsync(cn, transaction, refType, refTrId, accId);
        var other = (await LinkedAsync(cn, transaction, refType, refTrId))
            .Where(l => l.SourceAccId == accId && l.Id != excludeAssetId).Sum(l => l.Linked);
        return net - other;
    }

    private static async Task<IEnumerable<LinkedRow>> LinkedAsync(System.Data.IDbConnection cn,
        System.Data.IDbTransaction? transaction, string refType, int refTrId)
    {
        // The statement terminator is appended here because LinkedSql has none; the transaction
        // may be null, as SourceLinesAsync passes it.
        return await cn.QueryAsync<LinkedRow>(LinkedSql + ";", new { RefType = refType, RefTrId = refTrId }, transaction);
    }

    private static async Task<decimal> NetDebitAsync(System.Data.IDbConnection cn,
        System.Data.IDbTransaction? transaction, string refType, int refTrId, int accId)
    {
        // SUM over no matching entries is NULL, which arrives as a null decimal and becomes 0, so
        // a document with nothing on the account has a net debit of zero.
        return await cn.ExecuteScalarAsync<decimal?>(@"
SELECT SUM(`DrAmount` - `CrAmount`) FROM `" + nameof(DbTable.TblJournalEntry) + @"` WHERE `RefType` = @RefType AND `RefTrId` = @RefTrId AND `AccId` = @AccId;",
            new { RefType = refType, RefTrId = refTrId, AccId = accId }, transaction) ?? 0m;
    }

    /// <summary>What is registered from one document, per prepaid account it debited.</summary>
    public static async Task<List<PrepaidSourceLine>> SourceLinesAsync(System.Data.IDbConnection cn,
        string refType, string docNo, List<int> branchIds)
    {
        // Each document type has its own master table. Journal vouchers have no vendor, so NULLs
        // fill those columns and the same DocRow shape serves all three. Any other type throws
        // before a query runs.
        var head = refType switch
        {
            "Bill" => "SELECT m.`Id`, m.`FullVchNo` AS DocNo, m.`VchDateTime` AS DocDate, m.`BranchId`, b.`Name` AS BranchName, m.`VendorId`, v.`ClientName` AS VendorName\n" +
                      $"FROM `{nameof(DbTable.TblBillMaster)}` m INNER JOIN `{nameof(DbTable.TblBranch)}` b ON b.`Id` = m.`BranchId` LEFT JOIN `{nameof(DbTable.TblClient)}` v ON v.`Id` = m.`VendorId` WHERE m.`FullVchNo` = @DocNo;",
            "Expense" => "SELECT m.`Id`, m.`FullVchNo` AS DocNo, m.`VchDateTime` AS DocDate, m.`BranchId`, b.`Name` AS BranchName, m.`VendorId`, v.`ClientName` AS VendorName\n" +
                         $"FROM `{nameof(DbTable.TblExpense)}` m INNER JOIN `{nameof(DbTable.TblBranch)}` b ON b.`Id` = m.`BranchId` LEFT JOIN `{nameof(DbTable.TblClient)}` v ON v.`Id` = m.`VendorId` WHERE m.`FullVchNo` = @DocNo;",
            "JournalVoucher" => "SELECT m.`Id`, m.`FullVchNo` AS DocNo, m.`VchDateTime` AS DocDate, m.`BranchId`, b.`Name` AS BranchName, NULL AS VendorId, NULL AS VendorName\n" +
                                $"FROM `{nameof(DbTable.TblJournalVoucherMaster)}` m INNER JOIN `{nameof(DbTable.TblBranch)}` b ON b.`Id` = m.`BranchId` WHERE m.`FullVchNo` = @DocNo;",
            _ => throw new System.InvalidOperationException("Choose a bill, expense or journal voucher."),
        };
        // The number is trimmed for the lookup and for the message. Dapper's single-row query
        // throws if more than one document shares the number, and a missing one raises the
        // not-found error.
        var doc = await cn.QuerySingleOrDefaultAsync<DocRow>(head, new { DocNo = docNo.Trim() })
            ?? throw new System.InvalidOperationException($"No {DocTypeText(refType).ToLowerInvariant()} numbered {docNo.Trim()} was found.");
        // A document outside the caller's branch list is refused even when it exists.
        if (!branchIds.Contains(doc.BranchId))
            throw new System.InvalidOperationException("You have no access to that document's branch.");

        // Net debit per account, limited to accounts that serve as the asset account of a category
        // of kind 2 (passed as Prepaid) and kept only when positive; MIN picks one narration per
        // account.
        var rows = (await cn.QueryAsync<(int AccId, string AccName, decimal Net, string? Narration)>(@"
SELECT je.`AccId`, a.`AccName`, SUM(je.`DrAmount` - je.`CrAmount`) AS Net, MIN(je.`Narration`) AS Narration
FROM `" + nameof(DbTable.TblJournalEntry) + @"` je
INNER JOIN `" + nameof(DbTable.TblAccount) + @"` a ON a.`Id` = je.`AccId`
WHERE je.`RefType` = @RefType AND je.`RefTrId` = @Id
  AND je.`AccId` IN (SELECT c.`AccIdAsset` FROM `" + nameof(DbTable.TblAssetCategory) + @"` c WHERE c.`Kind` = @Prepaid)
GROUP BY je.`AccId`, a.`AccName`
HAVING Net > 0;", new { RefType = refType, Id = doc.Id, Prepaid = 2 })).ToList();
        if (!rows.Any())
            throw new System.InvalidOperationException($"{DocTypeText(refType)} {doc.DocNo} has posted nothing to a prepaid account. Post it to the account of a prepaid category first.");

        // Registered is summed from the same linked rows the guards use, so it matches what
        // EnsureCoveredAsync would require for each account.
        var linked = (await LinkedAsync(cn, null, refType, doc.Id)).ToList();
        return rows.Select(r => new PrepaidSourceLine
        {
            RefType = refType, RefTrId = doc.Id, DocNo = doc.DocNo, DocDate = doc.DocDate,
            BranchId = doc.BranchId, BranchName = doc.BranchName, VendorId = doc.VendorId, VendorName = doc.VendorName,
            AccId = r.AccId, AccName = r.AccName, Narration = r.Narration, Amount = r.Net,
            Registered = linked.Where(l => l.SourceAccId == r.AccId).Sum(l => l.Linked),
        }).ToList();
    }

    /// <summary>
    /// Display name for a type; any unrecognized string reads as Document.
    /// </summary>
    public static string DocTypeText(string refType) => refType switch
    {
        "Bill" => "Bill", "Expense" => "Expense", "JournalVoucher" => "Journal voucher", _ => "Document",
    };

    private class DocRow
    {
        public int Id { get; set; }
        public string DocNo { get; set; } = "";
        public System.DateTime DocDate { get; set; }
        public int BranchId { get; set; }
        public string? BranchName { get; set; }
        public int? VendorId { get; set; }
        public string? VendorName { get; set; }
    }
}
