/*
 * Issues a point-of-sale refund as a credit note against an earlier receipt. It checks the user's
 * right and the terminal, then locks the receipt and expands each picked line with its component
 * lines in proportion. The note is priced at the receipt's after-discount rates, then totalled and
 * cash-rounded. A preview rolls back at that point; otherwise the note, its lines, stock
 * movements, journal, negative drawer payments and activity logs are written in one transaction.
 * After the commit, the e-invoice dispatch and the receipt print run outside it, and a failure to
 * queue the print becomes a warning on the result rather than an error.
 */
using Dapper;
using FiscalApp.Lib.Helpers;
using FiscalApp.Models;
using FiscalApp.Models.CommonModels;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.NonDBModels;
using FiscalApp.Models.PosModels;
using FiscalApp.Models.TransModels.SalesModels;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace FiscalApp.Lib.Repositories.PosRepo
{
    public partial class PosSaleRepository : TransactionRep.ItemTransactionRepoBase, IPosSaleRepository
    {
        /// <summary>
        /// Issues a refund: a credit note against the original receipt, for
        /// the picked quantities.
        /// </summary>
        public async Task<PosReturnResult> RefundAsync(string deviceToken, int userId,
            PosReturnRequest request)
        {
            // The right check runs before preferences are read or any connection is opened, with
            // "take returns" passed along as the label for the activity.
            await RequireRightAsync(userId, AppActivity.ProcessReturns, "take returns");

            // Preferences are needed later by CalculateTotals and PostRefundJournalAsync, so a
            // missing row stops the refund here.
            var preference = await GetPreferencesAsync()
                ?? throw new InvalidOperationException("Preferences are not configured.");

            // A null list, an empty list, or one where no line has a positive Qty is rejected;
            // lines with zero or negative Qty are also dropped by the Qty > 0 filter below.
            if (request.Lines == null || !request.Lines.Any(l => l.Qty > 0))
                throw new InvalidOperationException("Choose what is returned.");

            using var cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();
            // These four are declared outside the try so the post-commit dispatch and printing can
            // still read them once the transaction block has ended.
            int terminalId;
            bool openDrawer;
            CreditNoteMaster note;
            PosReturnResult result;
            try
            {
                // The device resolved from the token supplies the branch and terminal that scope
                // every query and write below.
                var device = await ResolveDeviceAsync(cn, transaction, deviceToken);
                // The terminal's own cashier must be on this session.
                await EnsureUserOnTerminalAsync(cn, transaction, device, userId);
                // Only a terminal flagged CanSettle may pay money back, so a terminal without it
                // fails here, before the receipt is read.
                if (!device.CanSettle)
                    throw new InvalidOperationException("This terminal does not handle money.");
                terminalId = device.TerminalId;

                // The receipt must belong to the device's branch and carry a PosOrderId. FOR
                // UPDATE locks its row until commit or rollback, so a second refund of the same
                // receipt waits here until the first one finishes.
                var invoice = await cn.QuerySingleOrDefaultAsync<InvoiceMaster>(
                    "SELECT * FROM `TblInvoiceMaster` WHERE `Id` = @Id AND `BranchId` = @BranchId AND `PosOrderId` IS NOT NULL FOR UPDATE;",
                    new { Id = request.InvoiceId, device.BranchId }, transaction)
                    ?? throw new InvalidOperationException("Receipt not found in this branch.");
                if (invoice.Status is InvoiceStatus.Cancelled or InvoiceStatus.Deleted)
                    throw new InvalidOperationException($"Receipt {invoice.FullVchNo} is cancelled.");

                // The receipt's lines, with any earlier returns already counted.
                var details = (await LoadReturnDetailsAsync(cn, transaction, invoice.Id)).ToList();

                // The whole deal is always taken back: list some of its lines and
                // the rest of the deal joins them automatically, at what it cost.
                var rows = new List<(ReturnDetailRow Row, decimal Qty)>();
                // Grouping merges repeated picks of one detail: picks of 1 and 2 for detail 7
                // become one pick of 3, so the remaining-quantity check sees the combined amount.
                foreach (var pick in request.Lines.Where(l => l.Qty > 0)
                             .GroupBy(l => l.DetailId)
                             .Select(g => new PosReturnPick { DetailId = g.Key, Qty = g.Sum(x => x.Qty) }))
                {
                    // Only top-level lines (ParentDetailId null) can be picked; naming a component
                    // line directly fails as if it were not on the receipt.
                    var main = details.FirstOrDefault(d => d.Id == pick.DetailId && d.ParentDetailId == null)
                        ?? throw new InvalidOperationException("One of the returned items is not on this receipt.");
                    // The 0.00001 tolerance absorbs decimal noise. With Qty 5 and ReturnedQty 2, a
                    // pick of 3 passes and 3.5 throws "only 3 can still be returned".
                    if (pick.Qty > main.Qty - main.ReturnedQty + 0.00001m)
                        throw new InvalidOperationException(
                            $"{main.Description}: only {main.Qty - main.ReturnedQty:0.##} can still be returned.");

                    rows.Add((main, pick.Qty));
                    foreach (var comp in details.Where(d => d.ParentDetailId == main.Id))
                    {
                        // Components follow in proportion to the main line: a component of Qty 2
                        // under a main line of Qty 4, with 1 picked, gives 0.5. The next line caps
                        // this at what is still unreturned, and a component already fully returned
                        // yields 0 and is left out.
                        var compQty = Math.Round(comp.Qty * pick.Qty / main.Qty, 4);
                        compQty = Math.Min(compQty, comp.Qty - comp.ReturnedQty);
                        if (compQty > 0) rows.Add((comp, compQty));
                    }
                }

                // The note starts as Approved, with ExchangeRate fixed at 1 and the warehouse,
                // customer and currency copied from the receipt; Details is filled in the loop
                // below.
                note = new CreditNoteMaster
                {
                    VchTypeId = CreditNoteVchTypeId,
                    VchDateTime = DateTime.Now,
                    BranchId = device.BranchId,
                    WarehouseId = invoice.WarehouseId,
                    CustomerId = invoice.CustomerId,
                    SourceInvoiceId = invoice.Id,
                    Status = CreditNoteStatus.Approved,
                    CurrencyId = invoice.CurrencyId,
                    ExchangeRate = 1,
                    UserIdAdd = userId,
                    PosTerminalId = device.TerminalId,
                    Details = new List<CreditNoteDetail>(),
                };
                // rowOf grows in step with note.Details, one source row per added line, so index i
                // in both lists refers to the same line when the journal is posted.
                var rowOf = new List<ReturnDetailRow>();
                foreach (var (row, qty) in rows)
                {
                    // A zero-cost row is still returned when it stocks its item.
                    var rate = row.Qty > 0 ? Math.Round(row.AmountAfterDiscount / row.Qty, 4) : 0m;
                    // A zero-rate row that does not restock is skipped entirely, so it appears
                    // neither in the note nor in rowOf.
                    if (rate == 0 && !row.Restocks) continue; // a service already used
                    note.Details.Add(new CreditNoteDetail
                    {
                        ItemId = row.ItemId,
                        Description = row.Description,
                        UnitId = row.UnitId,
                        TaxId = row.TaxId,
                        Qty = qty,
                        Rate = rate,
                        SourceInvoiceDetailId = row.Id,
                        ReturnToStock = row.Restocks,
                        SelectedTax = await GetTransactionItemTaxTemplateAsync(row.TaxId)
                            ?? throw new InvalidOperationException($"The sales tax of {row.Description} no longer exists."),
                    });
                    // Only rows that became note lines are recorded, which keeps this list aligned
                    // with note.Details.
                    rowOf.Add(row);
                }
                // If every picked row was skipped as zero-rate and non-restocking, there is
                // nothing to credit.
                if (!note.Details.Any())
                    throw new InvalidOperationException("Nothing to refund.");

                // CalculateTotals fills the note's totals from its lines using the preferences.
                CalculateTotals(note, preference);

                var setting = await LoadSettingAsync(cn, transaction);
                // RoundOffAmount is reset to 0 first, so it stays 0 when rounding is disabled and
                // TotalAmountWithTax keeps the value CalculateTotals gave it.
                note.RoundOffAmount = 0;
                if (setting.EnableCashRounding && setting.CashRoundingStep > 0)
                {
                    var nominalTotal = note.TotalTaxableAmount + note.TotalTaxAmount;
                    // The total is rounded to the nearest step, with midpoints rounded away from
                    // zero. With step 0.05, a total of 10.37 gives 207.4, which rounds to 207, so
                    // the total becomes 10.35 and RoundOffAmount is -0.02. A total of 10.375 gives
                    // 207.5, which rounds to 208, so the total becomes 10.40.
                    var rounded = Math.Round(nominalTotal / setting.CashRoundingStep, 0, MidpointRounding.AwayFromZero)
                        * setting.CashRoundingStep;
                    note.RoundOffAmount = Math.Round(rounded - nominalTotal, 4);
                    note.TotalAmountWithTax = rounded;
                }

                // A preview returns only the amounts. The rollback releases the receipt lock, and
                // the manager, reason, shift and payment checks below are not run. Returning from
                // inside the try also skips the post-commit dispatch and printing.
                if (request.PreviewOnly)
                {
                    transaction.Rollback();
                    return new PosReturnResult
                    {
                        RefundAmount = note.TotalAmountWithTax,
                        TaxAmount = note.TotalTaxAmount,
                    };
                }

                // Manager approval is demanded only for a real refund, after the amount is known.
                await VerifyManagerAsync(cn, transaction, request.ApproverUserId, request.ApproverPin, "A return");
                // The reason must be an active reason of the Refund type; its text is stored on
                // the note and quoted in the log.
                var reason = await cn.ExecuteScalarAsync<string>(
                    "SELECT `Text` FROM `TblPosReason` WHERE `Id` = @Id AND `ReasonType` = @Refund AND `IsActive` = 1;",
                    new { Id = request.ReasonId, Refund = (int)PosReasonType.Refund }, transaction)
                    ?? throw new InvalidOperationException("Choose the reason for the return.");

                // Who is taking the returned money - count and drawer are theirs.
                var shift = await GetOpenShiftAsync(cn, transaction, userId)
                    ?? throw new InvalidOperationException("Open your shift before refunding.");
                // The refund's shift, and therefore its drawer count, belongs to the user taking
                // the money, and it must be open in the terminal's branch.
                if (shift.BranchId != device.BranchId)
                    throw new InvalidOperationException("Your open shift is in another branch. Close it there first.");

                // Any refund tender carrying a tip amount other than zero rejects the whole
                // request.
                if (request.Refunds.Any(p => p.TipAmount != 0))
                    throw new InvalidOperationException("A refund has no tip.");
                // Payments are resolved against the rounded total; the returned list supplies
                // TenderId, AccId, Amount and RefNo for the drawer rows written below.
                var refunds = await ResolvePaymentsAsync(cn, transaction, device, setting, request.Refunds, note.TotalAmountWithTax);

                // A cash refund opens the drawer - but not a card or mobile one.
                openDrawer = await cn.ExecuteScalarAsync<int>(
                    "SELECT COUNT(*) FROM `TblPosTender` WHERE `Id` IN @Ids AND `OpensDrawer` = 1;",
                    new { Ids = refunds.Select(p => p.TenderId).ToArray() }, transaction) > 0;

                // The guard is given the note's customer, tax ids, round-off, currency, source
                // invoice and date, and runs before the voucher number is assigned and before any
                // row is inserted.
                await ZatcaPhase2Guard.EnsureReadyAsync(cn, transaction,
                    "CreditNote", note.CustomerId, note.Details.Select(d => d.TaxId),
                    true, note.RoundOffAmount, 0, note.CurrencyId, note.ExchangeRate,
                    invoice.Id, null, note.VchDateTime);

                (note.VchNo, note.FullVchNo) = await AssignVoucherNoAsync(
                    cn, transaction, CreditNoteVchTypeId, "TblCreditNoteMaster", "VchNo");
                note.PosShiftId = shift.Id;
                note.Reason = reason;
                // The note text is trimmed, and text that is blank or whitespace-only becomes
                // null. Anything longer than 1000 characters is cut to its first 1000.
                note.Note = string.IsNullOrWhiteSpace(request.Note) ? null
                    : request.Note.Trim()[..Math.Min(1000, request.Note.Trim().Length)];

                // RemainingAmount is written as a literal 0. The new id comes from LAST_INSERT_ID
                // on the same connection and transaction.
                note.Id = await cn.ExecuteScalarAsync<int>(@"
INSERT INTO `TblCreditNoteMaster`
(`VchTypeId`, `VchNo`, `FullVchNo`, `VchDateTime`, `BranchId`, `WarehouseId`, `CustomerId`, `SourceInvoiceId`, `Status`, `Reason`, `Note`,
 `CurrencyId`, `ExchangeRate`, `TotalAmount`, `TotalLineDiscount`, `DocumentDiscountType`, `DocumentDiscountValue`, `DocumentDiscountAmount`,
 `TotalDiscountAmount`, `TotalAmountAfterDiscount`, `TotalTaxableAmount`, `TotalTaxAmount`, `RoundOffAmount`, `TotalAmountWithTax`,
 `RemainingAmount`, `PosTerminalId`, `PosShiftId`, `UserIdAdd`)
VALUES
(@VchTypeId, @VchNo, @FullVchNo, @VchDateTime, @BranchId, @WarehouseId, @CustomerId, @SourceInvoiceId, @Status, @Reason, @Note,
 @CurrencyId, @ExchangeRate, @TotalAmount, @TotalLineDiscount, @DocumentDiscountType, @DocumentDiscountValue, @DocumentDiscountAmount,
 @TotalDiscountAmount, @TotalAmountAfterDiscount, @TotalTaxableAmount, @TotalTaxAmount, @RoundOffAmount, @TotalAmountWithTax,
 0, @PosTerminalId, @PosShiftId, @UserIdAdd);
SELECT LAST_INSERT_ID();", new
                {
                    note.VchTypeId, note.VchNo, note.FullVchNo, note.VchDateTime, note.BranchId, note.WarehouseId, note.CustomerId,
                    note.SourceInvoiceId, Status = (int)note.Status, note.Reason, note.Note,
                    note.CurrencyId, note.ExchangeRate, note.TotalAmount, note.TotalLineDiscount,
                    DocumentDiscountType = (int)note.DocumentDiscountType, note.DocumentDiscountValue, note.DocumentDiscountAmount,
                    note.TotalDiscountAmount, note.TotalAmountAfterDiscount, note.TotalTaxableAmount, note.TotalTaxAmount,
                    note.RoundOffAmount, note.TotalAmountWithTax, note.PosTerminalId, note.PosShiftId, note.UserIdAdd,
                }, transaction);

                // This runs with the new note's id before its lines are written.
                await CreditLeftoverGuard.ClearForNewCustomerDocumentAsync(cn, transaction, note.Id, CreditSourceType.CreditNote, null);

                // Lines are numbered from 1 in list order. Each insert maps the line object's own
                // properties, and the id written back becomes RefDtlId on the stock movement.
                int lineNo = 0;
                foreach (var line in note.Details)
                {
                    line.CreditNoteId = note.Id;
                    line.LineNo = ++lineNo;
                    line.Id = await cn.ExecuteScalarAsync<int>(@"
INSERT INTO `TblCreditNoteDetail`
(`CreditNoteId`, `LineNo`, `ItemId`, `Description`, `UnitId`, `TaxId`, `Qty`, `Rate`, `DiscRate`,
 `LineAmount`, `LineDiscount`, `LineAmountAfterDiscount`, `DocumentDiscountAllocated`, `TotalDiscount`,
 `AmountAfterDiscount`, `LineTaxableAmount`, `LineTaxAmount`, `LineAmountWithTax`, `SourceInvoiceDetailId`, `ReturnToStock`)
VALUES
(@CreditNoteId, @LineNo, @ItemId, @Description, @UnitId, @TaxId, @Qty, @Rate, @DiscRate,
 @LineAmount, @LineDiscount, @LineAmountAfterDiscount, @DocumentDiscountAllocated, @TotalDiscount,
 @AmountAfterDiscount, @LineTaxableAmount, @LineTaxAmount, @LineAmountWithTax, @SourceInvoiceDetailId, @ReturnToStock);
SELECT LAST_INSERT_ID();", line, transaction);
                }

                // Tracked goods come back with the receipt's own cost - recosting them
                // against the live layers would move the inventory value with no journal behind it.
                var requests = new List<StockMovementRequest>();
                for (int i = 0; i < note.Details.Count; i++)
                {
                    var line = note.Details[i];
                    // Only restocking lines move stock, and none move when the receipt had no
                    // warehouse.
                    if (!line.ReturnToStock || note.WarehouseId == null) continue;
                    // Item facts are loaded one item at a time, keyed by the line's ItemId.
                    var facts = (await LoadItemFactsAsync(cn, transaction, new[] { line.ItemId }))[line.ItemId];
                    // When the item has no row for this unit in TblItemUnit, Pack falls back to 1.
                    var pack = await cn.ExecuteScalarAsync<decimal?>(
                        "SELECT `Pack` FROM `TblItemUnit` WHERE `ItemId` = @ItemId AND `UnitId` = @UnitId;",
                        new { ItemId = line.ItemId, line.UnitId }, transaction) ?? 1;
                    var movement = new StockMovementRequest
                    {
                        ItemId = line.ItemId,
                        WarehouseId = note.WarehouseId.Value,
                        UnitId = line.UnitId,
                        Pack = pack,
                        Qty = line.Qty,
                        Flow = StockFlow.In,
                        TranDate = note.VchDateTime,
                        RefType = "CreditNote",
                        RefTrId = note.Id,
                        RefDtlId = line.Id,
                        TrackingMethod = facts.TrackingMethod,
                        UnitCost = await StockPostingHelper.GetLineOutUnitCostAsync(
                            cn, transaction, "Invoice", line.SourceInvoiceDetailId),
                    };
                    // Batch-tracked lines also name the receipt line as their mirror source,
                    // alongside the receipt line's out cost used as UnitCost above.
                    if (facts.TrackingMethod == InventoryTrackingMethod.PerpetualBatchTracking)
                    {
                        movement.MirrorSourceRefType = "Invoice";
                        movement.MirrorSourceRefTrId = invoice.Id;
                        movement.MirrorSourceRefDtlId = line.SourceInvoiceDetailId;
                    }
                    requests.Add(movement);
                }
                // PostAsync is called only when at least one line restocks.
                if (requests.Any())
                    await StockPostingHelper.PostAsync(cn, transaction, requests, true);

                // The journal receives both rowOf and the full receipt details, together with the
                // resolved refunds and the preferences.
                await PostRefundJournalAsync(cn, transaction, note, rowOf, details, refunds, preference);

                // The cash goes back out of the drawer, on a sign that keeps the refund
                // distinguishable from the sale it reverses.
                foreach (var p in refunds)
                    await cn.ExecuteAsync(@"
INSERT INTO `TblPosPayment` (`InvoiceId`, `OrderId`, `ShiftId`, `TerminalId`, `TenderId`, `AccId`, `Amount`, `Tendered`, `ChangeGiven`, `TipAmount`, `RefNo`, `UserId`, `CreditNoteId`)
VALUES (@InvoiceId, @OrderId, @ShiftId, @TerminalId, @TenderId, @AccId, @Amount, @Amount, 0, 0, @RefNo, @UserId, @CreditNoteId);",
                        new { InvoiceId = invoice.Id, OrderId = invoice.PosOrderId, ShiftId = shift.Id, TerminalId = device.TerminalId, p.TenderId, p.AccId, Amount = -p.Amount, p.RefNo, UserId = userId, CreditNoteId = note.Id }, transaction);

                await ActivityLogHelper.LogAsync(cn, transaction, "CreditNote", note.Id, "Created",
                    $"POS refund {note.FullVchNo} for {note.TotalAmountWithTax:N2} ({reason}), approved by user {request.ApproverUserId}.",
                    userId);
                // The note logs only its own story - leave a trace on the bill too.
                await ActivityLogHelper.LogAsync(cn, transaction, "Invoice", invoice.Id, "CreditNoteCreated",
                    $"POS refund {note.FullVchNo} issued for {note.TotalAmountWithTax:N2} against this invoice.",
                    userId);
                // The commit also releases the receipt lock; the result is built only once the
                // commit has succeeded.
                transaction.Commit();

                result = new PosReturnResult
                {
                    CreditNoteId = note.Id,
                    FullVchNo = note.FullVchNo,
                    RefundAmount = note.TotalAmountWithTax,
                    TaxAmount = note.TotalTaxAmount,
                };
            }
            catch (Exception ex)
            {
                // A rollback is attempted only while the transaction still holds its connection.
                // The rethrow keeps the message and wraps the original exception as the inner one.
                if (transaction.Connection != null) transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }

            // The return bill is dispatched for e-invoicing after the commit.
            await DispatchCreditNoteEInvoiceAsync(note);
            try
            {
                // Printing uses its own connection and passes no transaction, so it is independent
                // of the committed work.
                using var printCn = DapperConnection();
                if (printCn.State == ConnectionState.Closed) printCn.Open();
                result.ReceiptQueued = await PosPrintQueue.QueueRefundReceiptAsync(printCn, null,
                    terminalId, note.Id, openDrawer, userId);
            }
            catch (Exception printEx)
            {
                // A printing failure does not undo the refund; the caller gets the saved result
                // with this warning attached.
                result.PrintWarning = "The refund is saved, but printing could not be queued: " + printEx.Message;
            }
            return result;
        }
    }
}
