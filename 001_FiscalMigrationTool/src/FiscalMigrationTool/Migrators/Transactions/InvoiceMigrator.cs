using System;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using FiscalMigrationTool.Config;
using FiscalMigrationTool.Infrastructure;
using Serilog;

namespace FiscalMigrationTool.Migrators.Transactions;

/// <summary>
/// Invoice header + line migration. This is one of the two documents that
/// drive accounting balances in production.
///
/// === Column mapping ===
///   Header  : InvoiceId, InvoiceNo, InvoiceDate, CustomerId, WarehouseId,
///             SubTotal, TaxAmount, DiscountAmount, GrandTotal, PaidAmount, Status
///   Line    : InvoiceLineId, InvoiceId, ItemId, Qty, UnitPrice, TaxAmount, LineTotal
///
/// === CreatedFromMigration ===
///   Always set to 1 here — migrated invoices carry balances that have
///   already been materialised on the old side, so they must never be
///   "posted" again in the new system.
///
/// === Invoice → Journal Voucher posting ===
///   Header + lines are inserted faithfully, then PostBalanceForInvoiceAsync
///   is called. That seam currently performs no stock ledger or journal
///   posting; it only logs a warning.
///
/// === GrandTotal / PaidAmount / Status ===
///   Taken verbatim from the old header — never recomputed.
/// </summary>
public class InvoiceMigrator : IMigrator
{
    private const string OldHeaderSql = @"
        SELECT InvoiceId, InvoiceNo, InvoiceDate, CustomerId, WarehouseId,
               SubTotal, TaxAmount, DiscountAmount, GrandTotal, PaidAmount, Status
        FROM dbo.Invoices";

    private const string OldLinesSql = @"
        SELECT InvoiceLineId, InvoiceId, ItemId, Qty, UnitPrice, TaxAmount, LineTotal
        FROM dbo.InvoiceLines
        WHERE InvoiceId = @InvoiceId";

    // CreatedFromMigration = 1 always — see class-level remarks above.
    private const string NewHeaderInsertSql = @"
        INSERT INTO TblInvoice
            (InvoiceNo, InvoiceDate, CustomerId, WarehouseId,
             SubTotal, TaxAmount, DiscountAmount, GrandTotal, PaidAmount, Status, CreatedFromMigration)
        VALUES
            (@InvoiceNo, @InvoiceDate, @CustomerId, @WarehouseId,
             @SubTotal, @TaxAmount, @DiscountAmount, @GrandTotal, @PaidAmount, @Status, 1);
        SELECT LAST_INSERT_ID();";

    private const string NewLineInsertSql = @"
        INSERT INTO TblInvoiceLine
            (InvoiceId, ItemId, Qty, UnitPrice, TaxAmount, LineTotal)
        VALUES
            (@InvoiceId, @ItemId, @Qty, @UnitPrice, @TaxAmount, @LineTotal);";

    public string StageName => "Invoices";

    public async Task<StageResult> RunAsync(
        SqlConnection oldConn,
        MySqlConnection newConn,
        MySqlTransaction tx,
        IdMapService idMap,
        MigrationOptions options,
        ILogger log)
    {
        var result = new StageResult { StageName = StageName };

        // Headers are materialised first so Read reflects every header, whatever happens to each
        // one later.
        var headers = (await oldConn.QueryAsync(OldHeaderSql)).ToList();
        result.Read = headers.Count;
        log.Information("Invoices: read {Count} headers from old DB", headers.Count);

        foreach (var old in headers)
        {
            try
            {
                // Idempotency check: an invoice already present in MigrationIdMap counts as
                // skipped, so a rerun of the stage never inserts it twice. The query runs on tx,
                // so it sees mappings recorded earlier in this transaction.
                var existingId = await newConn.QuerySingleOrDefaultAsync<string>(
                    "SELECT NewId FROM MigrationIdMap WHERE EntityType='Invoice' AND OldId=@OldId",
                    new { OldId = old.InvoiceId.ToString() }, transaction: tx);
                if (existingId != null) { result.Skipped++; continue; }

                var newCustomerId = await idMap.ResolveAsync(newConn, "Customer", old.CustomerId);
                // Warehouse is optional: an unmapped warehouse becomes a NULL WarehouseId instead
                // of failing the invoice.
                var newWarehouseId = await idMap.TryResolveAsync(newConn, "Warehouse", old.WarehouseId);

                var newHeaderId = await newConn.ExecuteScalarAsync<long>(
                    NewHeaderInsertSql,
                    new
                    {
                        InvoiceNo = (string)old.InvoiceNo,
                        InvoiceDate = (DateTime)old.InvoiceDate,
                        CustomerId = long.Parse(newCustomerId),
                        WarehouseId = newWarehouseId != null ? long.Parse(newWarehouseId) : null,
                        SubTotal = (decimal)old.SubTotal,
                        TaxAmount = (decimal)old.TaxAmount,
                        DiscountAmount = (decimal)old.DiscountAmount,
                        GrandTotal = (decimal)old.GrandTotal,   // copied verbatim, never recomputed
                        PaidAmount = (decimal)old.PaidAmount,    // copied verbatim
                        Status = (string)old.Status
                    },
                    transaction: tx);

                // The mapping is recorded before the lines are copied. The existence check above
                // reads this same map.
                await idMap.RecordAsync(newConn, tx, "Invoice", old.InvoiceId, newHeaderId);

                // --- Lines, faithful copy. ---
                foreach (var line in await oldConn.QueryAsync(OldLinesSql, new { InvoiceId = old.InvoiceId }))
                {
                    // Each line resolves its item separately, so one unmapped item fails the whole
                    // invoice, not just that line.
                    var newItemId = await idMap.ResolveAsync(newConn, "Item", line.ItemId);
                    await newConn.ExecuteAsync(
                        NewLineInsertSql,
                        new
                        {
                            InvoiceId = newHeaderId,
                            ItemId = long.Parse(newItemId),
                            Qty = (decimal)line.Qty,
                            UnitPrice = (decimal)line.UnitPrice,
                            TaxAmount = (decimal)line.TaxAmount,
                            LineTotal = (decimal)line.LineTotal
                        },
                        transaction: tx);
                }

                // Invoice → Journal Voucher posting seam; runs inside the same
                // transaction as the header and lines.
                await PostBalanceForInvoiceAsync(newConn, tx, newHeaderId, old, log);

                // Inserted counts an invoice only after its header, its lines and the posting step
                // all finish without an exception.
                result.Inserted++;
            }
            catch (Exception ex)
            {
                // Failures are collected per invoice, keyed by the old id, and the loop goes on.
                // One bad invoice doesn't stop the stage.
                result.Errors.Add($"InvoiceId={old.InvoiceId}: {ex.Message}");
                log.Error(ex, "Failed migrating InvoiceId {OldId}", old.InvoiceId);
            }
        }

        log.Information("Invoices: {Inserted} inserted, {Skipped} skipped, {Errors} errors",
            result.Inserted, result.Skipped, result.Errors.Count);
        return result;
    }

    /// <summary>
    /// Seam for Invoice → Journal Voucher posting. It performs no posting
    /// and only logs a warning for the new invoice id.
    /// </summary>
    private static Task PostBalanceForInvoiceAsync(
        MySqlConnection newConn,
        MySqlTransaction tx,
        long newInvoiceId,
        object oldInvoice,
        ILogger log)
    {
        log.Warning(
            "PostBalanceForInvoiceAsync is a placeholder — wire this to FiscalApp's real posting logic before migrating a live customer, InvoiceId(new)={NewId}",
            newInvoiceId);

        return Task.CompletedTask;
    }
}
