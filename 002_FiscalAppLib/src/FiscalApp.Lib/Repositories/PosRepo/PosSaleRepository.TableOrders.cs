/*
 * Sends table and delivery orders to the kitchen, closes orders that have nothing to pay, previews
 * totals and settles a table or one check into an invoice. Each public write path opens its own
 * connection and transaction, resolves the device from its token, and checks the user on that
 * terminal before touching order rows. RowVersion on TblPosOrder is compared with the client's
 * copy and raised on each write, so a stale terminal is rejected. Settlement goes from building
 * the invoice through PostSettlementAsync to closing or bumping the order, then e-invoice dispatch
 * and printing run only after commit.
 */
namespace FiscalApp.Lib.Repositories.PosRepo;

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.TransactionRep;
using FiscalApp.Models;
using FiscalApp.Models.CommonModels;
using FiscalApp.Models.PosModels;
using FiscalApp.Models.TransModels.SalesModels;

public partial class PosSaleRepository : ItemTransactionRepoBase, IPosSaleRepository
{
    public async Task<PosOrderSaveResult> SendOrderAsync(string deviceToken, int userId, PosOrder order)
    {
        if (
            order.OrderType != PosOrderMode.Table
            && order.OrderType != PosOrderMode.Delivery
        )
        {
            throw new InvalidOperationException("Only table and delivery orders are sent.");
        }

        var isDelivery = order.OrderType == PosOrderMode.Delivery;
        // Blank phone and address become null, others are trimmed and cut to 30 and 500
        // characters; for example "  0551234 " is stored as "0551234".
        order.DeliveryPhone = String.IsNullOrWhiteSpace(order.DeliveryPhone)
            ? null
            : order.DeliveryPhone.Trim()[..Math.Min(30, order.DeliveryPhone.Trim().Length)];
        order.DeliveryAddress = String.IsNullOrWhiteSpace(order.DeliveryAddress)
            ? null
            : order.DeliveryAddress.Trim()[..Math.Min(500, order.DeliveryAddress.Trim().Length)];
        // Runs after the trimming above, so a whitespace-only phone or address fails these checks
        // as missing.
        if (isDelivery)
        {
            if (order.CustomerId is not > 0)
            {
                throw new InvalidOperationException("A delivery needs a customer.");
            }
            if (order.DeliveryPhone == null)
            {
                throw new InvalidOperationException("Enter the delivery phone number.");
            }
            if (order.DeliveryAddress == null)
            {
                throw new InvalidOperationException("Enter the delivery address.");
            }
        }

        using var cn = DapperConnection();

        // The connection is opened only when closed, because BeginTransaction below needs an open
        // connection.
        if (cn.State == ConnectionState.Closed)
        {
            cn.Open();
        }

        // Every read and write below shares this transaction; the catch block rolls all of it back
        // on any error.
        using var transaction = cn.BeginTransaction();

        try
        {
            var device = await ResolveDeviceAsync(cn, transaction, deviceToken);
            await EnsureUserOnTerminalAsync(cn, transaction, device, userId);
            // This rights check is not given the transaction, unlike the two calls above it.
            await RequireRightAsync(userId, AppActivity.TakeOrders, "sell at the POS");

            HashSet<int> sentIds = [];
            PosOrder current;

            if (order.Id > 0)
            {
                // An Id above 0 means an existing order, loaded through the device's branch.
                current = await LoadOpenTableOrderAsync(cn, transaction, order.Id, device.BranchId, true);

                // An order cannot switch between table and delivery sections by being resent with
                // another OrderType.
                if (current.OrderType != order.OrderType)
                {
                    throw new InvalidOperationException("This order belongs to another section.");
                }

                // Two waiters must not overwrite each other's lines.
                if (current.RowVersion != order.RowVersion)
                {
                    throw new InvalidOperationException(
                        "This order was changed on another terminal. Open it again."
                    );
                }

                // The lock is enforced only after the version check passes, and OrderNo is taken
                // from the stored order rather than the client.
                await EnsureLockAsync(cn, transaction, order.Id, device, userId);
                order.OrderNo = current.OrderNo;
                // A line counts as sent when it has a kitchen round or any Status other than 1;
                // these are the ids a client may not resubmit.
                var sentNow = await cn.QueryAsync<int>(
                    "SELECT `Id` FROM `TblPosOrderLine` WHERE `OrderId` = @Id AND (`KotRound` > 0 OR `Status` <> 1);",
                    new { Id = order.Id },
                    transaction
                );
                sentIds = [.. sentNow];
            }
            else if (!isDelivery)
            {
                // A new table order must name a table; new delivery orders skip this branch
                // entirely and need no table.
                var tableId = order.TableId
                    ?? throw new InvalidOperationException("Choose the table.");

                // Counts the table only if it is active and its dining area belongs to the
                // device's branch, so zero means the table cannot be used here.
                var inBranch = await cn.ExecuteScalarAsync<int>(
                    @"
SELECT COUNT(*) FROM `TblPosTable` t INNER JOIN `TblPosDiningArea` a ON a.`Id` = t.`AreaId`
WHERE t.`Id` = @Id AND a.`BranchId` = @BranchId AND t.`IsActive` = 1;",
                    new { Id = tableId, device.BranchId },
                    transaction
                );
                if (inBranch == 0)
                {
                    throw new InvalidOperationException("That table is not in this branch.");
                }
            }

            // Lines carrying a ParentLineId are left out; only top-level lines from the client go
            // on to pricing.
            var lines = (order.Lines ?? []).Where(l => l.ParentLineId == null).ToList();

            // Rejects the whole save if any submitted line id matches a sent line, so sent items
            // can only be added again as new lines.
            if (lines.Any(l => l.Id > 0 && sentIds.Contains(l.Id)))
            {
                throw new InvalidOperationException(
                    "Sent items cannot change. Add the item again with its options."
                );
            }

            // PriceLinesAsync is skipped for an empty list, and only the first item of its tuple
            // is kept as the lines to insert.
            var mains = lines.Any() ? (await PriceLinesAsync(
                cn,
                transaction,
                device,
                order.OrderType,
                lines
            )).Item1 : [];

            // Guests is clamped to 0..999, so -3 becomes 0 and 1500 becomes 999; the note is
            // trimmed and cut like the address.
            var guests = Math.Clamp(order.Guests, 0, 999);
            var note = String.IsNullOrWhiteSpace(order.Note)
                ? null
                : order.Note.Trim()[..Math.Min(500, order.Note.Trim().Length)];

            if (order.Id > 0)
            {
                // Unsent lines (KotRound 0, Status 1) are deleted and rebuilt from the submitted
                // list, so an unsent line missing from the submission is removed while sent lines
                // stay.
                await cn.ExecuteAsync(
                    "DELETE FROM `TblPosOrderLine` WHERE `OrderId` = @Id AND `KotRound` = 0 AND `Status` = 1;",
                    new { Id = order.Id },
                    transaction
                );
                await cn.ExecuteAsync(
                    @"
UPDATE `TblPosOrder` SET `Guests` = @Guests, `ServiceType` = @ServiceType, `CustomerId` = @CustomerId, `Note` = @Note,
    `DeliveryPhone` = @DeliveryPhone, `DeliveryAddress` = @DeliveryAddress,
    `Status` = CASE WHEN @HasNew = 1 THEN @Open ELSE `Status` END, `RowVersion` = `RowVersion` + 1
WHERE `Id` = @Id;",
                    new
                    {
                        order.Id,
                        Guests = guests,
                        ServiceType = (int)order.ServiceType,
                        order.CustomerId,
                        Note = note,
                        order.DeliveryPhone,
                        order.DeliveryAddress,
                        HasNew = mains.Any() ? 1 : 0,
                        Open = (int)PosOrderStatus.Open,
                    },
                    transaction
                );
            }
            else
            {
                var setting = await LoadSettingAsync(cn, transaction);
                // The business date moves back by the day-start hour; with a start hour of 4, a
                // sale at 02:30 on the 11th counts for the 10th.
                var businessDate = LocalNow.AddHours(-setting.BusinessDayStartHour).Date;
                order.Guests = guests;
                order.Note = note;
                // The order number is drawn per branch and business date, before the row is
                // inserted with that number.
                order.OrderNo = await NextOrderNoAsync(
                    cn,
                    transaction,
                    device.BranchId,
                    businessDate
                );
                order.Id = await InsertOrderAsync(
                    cn,
                    transaction,
                    device,
                    order,
                    businessDate,
                    userId,
                    PosOrderStatus.Open
                );

                if (isDelivery)
                {
                    // A new delivery order gets its phone and address, DeliveryStatus New, and a
                    // ServiceType forced to TakeAway whatever the client sent.
                    await cn.ExecuteAsync(
                        "UPDATE `TblPosOrder` SET `DeliveryPhone` = @DeliveryPhone, `DeliveryAddress` = @DeliveryAddress, `DeliveryStatus` = @New, `ServiceType` = @TakeAway WHERE `Id` = @Id;",
                        new
                        {
                            order.Id,
                            order.DeliveryPhone,
                            order.DeliveryAddress,
                            New = (int)DeliveryStatus.New,
                            TakeAway = (int)PosServiceType.TakeAway,
                        },
                        transaction
                    );
                }

                // New orders go through TryLockAsync, while existing orders went through
                // EnsureLockAsync earlier.
                await TryLockAsync(cn, transaction, order.Id, device, userId);
            }

            var startLine =
                1
                + await cn.ExecuteScalarAsync<int>(
                    "SELECT COALESCE(MAX(`LineNo`), 0) FROM `TblPosOrderLine` WHERE `OrderId` = @Id;",
                    new { Id = order.Id },
                    transaction
                );
            await InsertOrderLinesAsync(cn, transaction, order.Id, mains, userId, startLine);

            // Kitchen ticket queueing returns warnings rather than throwing; they are joined with
            // spaces into PrintWarning.
            var warnings = await PosPrintQueue.QueueKitchenTicketsAsync(
                cn,
                transaction,
                device.BranchId,
                device.TerminalId,
                order.Id,
                userId
            );

            // The round number, which the kitchen ticket carries.
            var round = mains.Any()
                ? await cn.ExecuteScalarAsync<int>(
                    "SELECT COALESCE(MAX(`KotRound`), 0) FROM `TblPosOrderLine` WHERE `OrderId` = @Id;",
                    new { Id = order.Id },
                    transaction
                )
                : 0;

            // The round is the highest KotRound read after the kitchen-ticket call, and stays 0
            // when no new lines were sent, so a save with no new items logs nothing.
            if (round > 0)
            {
                await ActivityLogHelper.LogAsync(
                    cn,
                    transaction,
                    "PosOrder",
                    order.Id,
                    "Sent",
                    $"Order #{order.OrderNo}: round {round} sent ({mains.Count} item(s)).",
                    userId
                );
            }

            // One delivery printout, after the first round only - later rounds join
            // the same delivery.
            if (isDelivery && round == 1)
            {
                // A save that only edits the header gives round 0 and queues no slip either.
                await PosPrintQueue.QueueDeliverySlipAsync(
                    cn,
                    transaction,
                    device.TerminalId,
                    order.Id,
                    userId
                );
            }

            // The raised RowVersion is read back inside the transaction and returned, so the
            // client can send it with its next save.
            var rowVersion = await cn.ExecuteScalarAsync<int>(
                "SELECT `RowVersion` FROM `TblPosOrder` WHERE `Id` = @Id;",
                new { Id = order.Id },
                transaction
            );

            transaction.Commit();

            return new PosOrderSaveResult
            {
                OrderId = order.Id,
                OrderNo = order.OrderNo,
                RowVersion = rowVersion,
                Round = round,
                PrintWarning = warnings.Any() ? String.Join(" ", warnings) : null,
            };
        }
        catch (Exception ex)
        {
            transaction.Rollback();
            // The rollback runs first; the rethrown exception is a plain Exception with the same
            // message and the original as InnerException.
            throw new Exception(ex.Message, ex);
        }
    }

    /// <summary>
    /// Voids an open order only when no check is paid and no sent line with Status 1 remains;
    /// unsent lines are deleted first.
    /// </summary>
    public async Task CloseEmptyOrderAsync(string deviceToken, int userId, int orderId)
    {
        using var cn = DapperConnection();

        if (cn.State == ConnectionState.Closed)
        {
            cn.Open();
        }

        using var transaction = cn.BeginTransaction();

        try
        {
            var device = await ResolveDeviceAsync(cn, transaction, deviceToken);
            await EnsureUserOnTerminalAsync(cn, transaction, device, userId);
            // The order must load as open in the device's branch, and the lock is then enforced
            // for this user and device.
            var order = await LoadOpenTableOrderAsync(cn, transaction, orderId, device.BranchId, true);
            await EnsureLockAsync(cn, transaction, orderId, device, userId);

            // Any settled check blocks closing, even if all remaining lines are unsent.
            var paid = await SettledChecksAsync(cn, transaction, orderId);
            if (paid.Any())
            {
                throw new InvalidOperationException("Part of this order is paid; pay the rest.");
            }

            // Only sent lines still in Status 1 block closing, so sent lines with any other status
            // do not count.
            var sent = await cn.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM `TblPosOrderLine` WHERE `OrderId` = @Id AND `Status` = 1 AND `KotRound` > 0;",
                new { Id = orderId },
                transaction
            );
            if (sent > 0)
            {
                throw new InvalidOperationException(
                    "This order has sent items. Void them or pay the order."
                );
            }

            await cn.ExecuteAsync(
                "DELETE FROM `TblPosOrderLine` WHERE `OrderId` = @Id AND `KotRound` = 0 AND `Status` = 1;",
                new { Id = orderId },
                transaction
            );
            // The order is marked Voided with a fixed reason, its lock fields are cleared and
            // RowVersion is raised, all in the same transaction as the line delete.
            await cn.ExecuteAsync(
                @"
UPDATE `TblPosOrder` SET `Status` = @Voided, `VoidReason` = 'Closed with nothing to pay', `LockedByUserId` = NULL, `LockedByDeviceId` = NULL,
    `LockedAt` = NULL, `RowVersion` = `RowVersion` + 1
WHERE `Id` = @Id;",
                new { Id = orderId, Voided = (int)PosOrderStatus.Voided },
                transaction
            );

            await ActivityLogHelper.LogAsync(
                cn,
                transaction,
                "PosOrder",
                orderId,
                "Closed",
                $"Order #{order.OrderNo} closed with nothing to pay.",
                userId
            );

            transaction.Commit();
        }
        catch (Exception ex)
        {
            transaction.Rollback();
            throw new Exception(ex.Message, ex);
        }
    }

    /// <summary>
    /// Computes totals for the whole order or one check without a transaction: lines load with
    /// forUpdate false, and the invoice is built in memory with the kept discount presets but no
    /// list to collect their amounts, so nothing is written.
    /// </summary>
    private async Task<PosOrderTotals> PreviewTableOrderAsync(
        string deviceToken,
        int userId,
        int orderId,
        int? checkNo
    )
    {
        using var cn = DapperConnection();

        if (cn.State == ConnectionState.Closed)
        {
            cn.Open();
        }

        var device = await ResolveDeviceAsync(cn, null, deviceToken);
        await EnsureUserOnTerminalAsync(cn, null, device, userId);
        var (order, mains, items, _) = await LoadLinesToPayAsync(
            cn,
            null,
            device,
            orderId,
            checkNo,
            forUpdate: false
        );
        // Missing preferences stop the preview with an error rather than producing totals without
        // them.
        var preference = await GetPreferencesAsync()
            ?? throw new InvalidOperationException("Preferences are not configured.");
        var kept = await KeptDiscountsAsync(cn, null, orderId);

        return TotalsOf(
            await BuildInvoiceAsync(
                cn,
                null,
                device,
                order,
                mains,
                await LoadSettingAsync(cn, null),
                preference,
                userId,
                [.. kept.Select(k => k.Preset)],
                null,
                items
            )
        );
    }

    /// <summary>
    /// Takes payment for a whole table or one check: one invoice on the user's open shift.
    /// </summary>
    private async Task<PosSettleResult> SettleTableOrderAsync(
        string deviceToken,
        int userId,
        PosSettleRequest request
    )
    {
        // The rights and preference checks run before any connection is opened, so a refusal costs
        // no transaction.
        await RequireRightAsync(userId, AppActivity.PosSettle, "take payments at the POS");

        var preference = await GetPreferencesAsync()
            ?? throw new InvalidOperationException("Preferences are not configured.");

        // A null SettleCheckNo settles the whole table; a number settles that check only.
        var checkNo = request.Order.SettleCheckNo;

        using var cn = DapperConnection();

        if (cn.State == ConnectionState.Closed)
        {
            cn.Open();
        }

        using var transaction = cn.BeginTransaction();

        // These are declared outside the try so e-invoice dispatch and printing can use them after
        // the commit.
        PosSettleResult result;
        int branchId,
            terminalId;
        InvoiceMaster invoice;

        try
        {
            var device = await ResolveDeviceAsync(cn, transaction, deviceToken);
            await EnsureUserOnTerminalAsync(cn, transaction, device, userId);
            // The terminal must allow settling, and the user's open shift must be in the same
            // branch as the device.
            if (!device.CanSettle)
            {
                throw new InvalidOperationException(
                    "This terminal does not take payments."
                );
            }
            branchId = device.BranchId;
            terminalId = device.TerminalId;

            var shift = await GetOpenShiftAsync(cn, transaction, userId)
                ?? throw new InvalidOperationException("Open your shift before taking payments.");
            if (shift.BranchId != device.BranchId)
            {
                throw new InvalidOperationException(
                    "Your open shift is in another branch. Close it there first."
                );
            }

            // Lines are loaded with forUpdate true; settled lists the checks already paid on this
            // order.
            var (order, mains, items, settled) = await LoadLinesToPayAsync(
                cn,
                transaction,
                device,
                request.Order.Id,
                checkNo,
                forUpdate: true
            );
            await EnsureLockAsync(cn, transaction, order.Id, device, userId);

            // A RowVersion of 0 from the client skips the version check; any other value must
            // match the stored order.
            if (request.Order.RowVersion != 0 && request.Order.RowVersion != order.RowVersion)
            {
                throw new InvalidOperationException(
                    "This order was changed on another terminal. Open it again."
                );
            }

            var setting = await LoadSettingAsync(cn, transaction);

            // The same number when asked and when settled.
            var kept = await KeptDiscountsAsync(cn, transaction, order.Id);
            // BuildInvoiceAsync receives this list; the loop after posting reads it by position,
            // using 0 for any position it did not fill.
            List<decimal> keptAmounts = [];

            invoice = await BuildInvoiceAsync(
                cn,
                transaction,
                device,
                order,
                mains,
                setting,
                preference,
                userId,
                [.. kept.Select(k => k.Preset)],
                keptAmounts,
                items
            );

            // The invoice is tied to the shift, the order and the check before it is numbered and
            // stored.
            invoice.PosShiftId = shift.Id;
            invoice.PosOrderId = order.Id;
            invoice.PosCheckNo = checkNo;

            // Payments are resolved against the tax-inclusive total, and each leg carries its own
            // change and tip.
            var payments = await ResolvePaymentsAsync(
                cn,
                transaction,
                device,
                setting,
                request.Payments,
                invoice.TotalAmountWithTax
            );

            await PostSettlementAsync(
                cn,
                transaction,
                device,
                invoice,
                mains,
                items,
                payments,
                setting,
                preference,
                shift.Id,
                order.Id,
                userId
            );

            // Each kept discount row, matched to keptAmounts by position, has the amount used in
            // this settlement added to its running Amount.
            for (var d = 0; d < kept.Count; d++)
            {
                await cn.ExecuteAsync(
                    "UPDATE `TblPosOrderDiscount` SET `Amount` = `Amount` + @Amount WHERE `Id` = @Id;",
                    new { kept[d].Id, Amount = keptAmounts.ElementAtOrDefault(d) },
                    transaction
                );
            }

            // Paid checks are the earlier ones plus this one; -1 stands in when the whole table is
            // paid, though then the count is skipped and left is 0.
            var paid = settled.Append(checkNo ?? -1).ToList();
            // With checks 1 and 2 paid, this counts top-level Status 1 lines in any other check;
            // zero means nothing is left to pay.
            var left = checkNo == null
                ? 0
                : await cn.ExecuteScalarAsync<int>(
                    @"
SELECT COUNT(*) FROM `TblPosOrderLine` WHERE `OrderId` = @Id AND `Status` = 1 AND `ParentLineId` IS NULL AND `CheckNo` NOT IN @Paid;",
                    new { Id = order.Id, Paid = paid },
                    transaction
                );

            if (left == 0)
            {
                // When nothing is left the order becomes Settled with a UTC time, its lock is
                // cleared and RowVersion is raised.
                await cn.ExecuteAsync(
                    @"
UPDATE `TblPosOrder` SET `Status` = @Settled, `SettledAt` = UTC_TIMESTAMP(), `LockedByUserId` = NULL, `LockedByDeviceId` = NULL, `LockedAt` = NULL,
    `RowVersion` = `RowVersion` + 1 WHERE `Id` = @Id;",
                    new { Id = order.Id, Settled = (int)PosOrderStatus.Settled },
                    transaction
                );
            }
            else
            {
                // Otherwise BumpAsync is called and this code leaves the order's status unchanged.
                await BumpAsync(cn, transaction, order.Id);
            }

            await ActivityLogHelper.LogAsync(
                cn,
                transaction,
                "Invoice",
                invoice.Id,
                "Created",
                $"POS invoice {invoice.FullVchNo} (order #{order.OrderNo}{(checkNo == null ? "" : $", check {checkNo}")}, terminal {device.TerminalName}) for {invoice.TotalAmountWithTax:N2}.",
                userId
            );

            // The change due returned is the sum of ChangeGiven over all payment legs.
            transaction.Commit();

            result = new PosSettleResult
            {
                OrderId = order.Id,
                OrderNo = order.OrderNo,
                InvoiceId = invoice.Id,
                FullVchNo = invoice.FullVchNo,
                TotalAmount = invoice.TotalAmountWithTax,
                ChangeDue = payments.Sum(p => p.ChangeGiven),
                OrderClosed = left == 0,
            };
        }
        catch (Exception ex)
        {
            transaction.Rollback();
            throw new Exception(ex.Message, ex);
        }

        // E-invoice dispatch and printing run after the commit, so an error in them cannot undo
        // the recorded sale but still reaches the caller.
        await DispatchEInvoiceAsync(invoice);

        (result.ReceiptQueued, result.PrintWarning) = await QueuePrintsAfterSettleAsync(
            branchId,
            terminalId,
            invoice.Id,
            result.OrderId,
            userId
        );

        return result;
    }

    /// <summary>
    /// Numbers, records and journals the whole settlement: one invoice with
    /// all its payment legs.
    /// </summary>
    private async Task PostSettlementAsync(
        IDbConnection cn,
        IDbTransaction transaction,
        DeviceTerminal device,
        InvoiceMaster invoice,
        List<PricedLine> mains,
        Dictionary<int, ItemFacts> items,
        List<ResolvedPayment> payments,
        PosSetting setting,
        Preference preference,
        int shiftId,
        int orderId,
        int userId
    )
    {
        (invoice.VchNo, invoice.FullVchNo) = await AssignVoucherNoAsync(
            cn,
            transaction,
            invoice.VchTypeId,
            "TblInvoiceMaster",
            "VchNo"
        );
        // The invoice's master account is the first payment leg's account, so at least one
        // resolved payment is required here.
        invoice.MasAccId = payments[0].AccId;
        // The inserted invoice Id is assigned before details, stock and journal are posted, since
        // each of those calls receives this invoice.
        invoice.Id = await InsertInvoiceAsync(cn, transaction, invoice);
        await InsertInvoiceDetailsAsync(cn, transaction, invoice, mains);
        await PostPosStockAsync(cn, transaction, invoice, mains, items, preference);
        await PostPosJournalAsync(
            cn,
            transaction,
            invoice,
            mains,
            items,
            payments,
            setting,
            preference
        );

        // One TblPosPayment row is written per payment leg, each linked to the invoice, order,
        // shift and terminal.
        foreach (var payment in payments)
        {
            await cn.ExecuteAsync(
                @"
INSERT INTO `TblPosPayment` (`InvoiceId`, `OrderId`, `ShiftId`, `TerminalId`, `TenderId`, `AccId`, `Amount`, `Tendered`, `ChangeGiven`, `TipAmount`, `RefNo`, `UserId`)
VALUES (@InvoiceId, @OrderId, @ShiftId, @TerminalId, @TenderId, @AccId, @Amount, @Tendered, @ChangeGiven, @TipAmount, @RefNo, @UserId);",
                new
                {
                    InvoiceId = invoice.Id,
                    OrderId = orderId,
                    ShiftId = shiftId,
                    TerminalId = device.TerminalId,
                    payment.TenderId,
                    payment.AccId,
                    payment.Amount,
                    payment.Tendered,
                    payment.ChangeGiven,
                    payment.TipAmount,
                    payment.RefNo,
                    UserId = userId,
                },
                transaction
            );
        }
    }
}
