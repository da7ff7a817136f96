using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.TransactionRep;
using FiscalApp.Models;
using FiscalApp.Models.PosModels;
using FiscalApp.Models.TransModels.SalesModels;

namespace FiscalApp.Lib.Repositories.PosRepo;

public partial class PosSaleRepository : ItemTransactionRepoBase, IPosSaleRepository
{
    // ------------------------ shared preparation ------------------------
    private async Task<(DeviceTerminal device, PosScreenMenu menu, List<ModifierGroup> groups,
        Dictionary<int, ItemFacts> items, List<PricedLine> mains)> PrepareOrderAsync(
        System.Data.IDbConnection cn, System.Data.IDbTransaction? transaction,
        string deviceToken, int userId, PosOrder order)
    {
        // The device is resolved first, then the user is checked on it, then the right. The menu
        // below depends on the device.
        var device = await ResolveDeviceAsync(cn, transaction, deviceToken);
        await EnsureUserOnTerminalAsync(cn, transaction, device, userId);
        await RequireRightAsync(userId, AppActivity.Pos_Sell, "sell at the POS");

        // The order carries the mode being billed, so the unfinished orders the order
        // screen keeps are billed whatever section the terminal is currently showing.
        var menu = await MenuForAsync(cn, transaction, device, order.OrderType);

        var groups = await LoadModifierGroupsAsync(cn, transaction);
        // This gathers the same three sources of ids as PriceLinesAsync; keep the two in step.
        var itemIds = order.Lines.Where(l => l.ItemId.HasValue).Select(l => l.ItemId!.Value)
            .Concat(groups.SelectMany(g => g.Options).Where(o => o.MenuItemId.HasValue).Select(o => o.MenuItemId!.Value))
            .Concat(menu.Categories.SelectMany(c => c.Buttons).SelectMany(b => b.ComboGroups)
                .SelectMany(g => g.Options).Select(o => o.ItemId));
        var items = await LoadItemFactsAsync(cn, transaction, itemIds);

        var mains = PriceOrder(order, menu, groups, items);
        return (device, menu, groups, items, mains);
    }

    /// <summary>
    /// The screen menu a mode is billed from. Every order type answers for its own menu,
    /// and a terminal that is not switched on for the mode cannot bill it at all.
    /// </summary>
    private static async Task<PosScreenMenu> MenuForAsync(System.Data.IDbConnection cn,
        System.Data.IDbTransaction? transaction, DeviceTerminal device, PosOrderMode mode)
    {
        // A mode that is switched off throws. Any mode other than Quick Service or Table Service
        // gets the Delivery message.
        var screenId = mode switch
        {
            PosOrderMode.QuickService when device.AllowQs => device.QsMenuId,
            PosOrderMode.TableService when device.AllowTs => device.TsMenuId,
            PosOrderMode.Delivery when device.AllowDelivery => device.DeliveryMenuId,
            PosOrderMode.QuickService => throw new InvalidOperationException("Quick Service is not switched on for this terminal."),
            PosOrderMode.TableService => throw new InvalidOperationException("Table Service is not switched on for this terminal."),
            _ => throw new InvalidOperationException("Delivery is not switched on for this terminal.")
        };
        // No menu set and an inactive menu get different messages.
        var menu = screenId.HasValue
            ? await BuildScreenMenuAsync(cn, transaction, screenId.Value)
            : throw new InvalidOperationException("This terminal has no screen menu for this section.");
        return menu ?? throw new InvalidOperationException("The terminal's screen menu is inactive.");
    }

    // ------------------------ preview (no save) ------------------------
    public async Task<PosOrderTotals> PreviewTotalsAsync(string deviceToken, int userId, PosOrder order)
    {
        // An order that already lives in the tables is previewed from there rather than
        // being recomputed from the order sent in.
        if (order.OrderType != PosOrderMode.QuickService && order.Id > 0)
            return await PreviewTableOrderAsync(deviceToken, userId, order.Id, order.SettleCheckNo);

        using var cn = DapperConnection();
        if (cn.State == ConnectionState.Closed) cn.Open();
        // The preview runs without a transaction and writes nothing.
        var (device, _, _, items, mains) = await PrepareOrderAsync(cn, null, deviceToken, userId, order);
        var preference = await GetPreferencesAsync() ?? throw new InvalidOperationException("Preferences are not configured.");

        // Quick Service: the terminal's discounts go through the same invoice build the
        // settle uses, so the preview cannot say one thing and charge another.
        var presets = await ResolveQsDiscountsAsync(cn, null, device, order, verifyApprovals: false);
        // amountsOut is null because the preview stores no discount amounts.
        var invoice = await BuildInvoiceAsync(cn, null, device, order, mains,
            await LoadSettingAsync(cn, null), preference, userId,
            presets.Select(p => p.discount).ToList(), amountsOut: null, items);
        return TotalsOf(invoice);
    }

    private static PosOrderTotals TotalsOf(InvoiceMaster invoice) => new()
    {
        TaxableAmount = invoice.TotalTaxableAmount,
        TaxAmount = invoice.TotalTaxAmount,
        RoundOffAmount = invoice.RoundOffAmount,
        TotalAmount = invoice.TotalAmountWithTax,
        DiscountAmount = invoice.TotalDiscountAmount
    };

    // ------------------------ save & settle ------------------------

    /// <summary>
    /// Settles a quick-service order as a sales invoice: builds the invoice, records the
    /// order, its lines and its discounts, and posts the invoice with its payments against
    /// the cashier's open shift. One transaction.
    /// </summary>
    public async Task<PosSettleResult> SettleAsync(string deviceToken, int userId, PosSettleRequest request)
    {
        var payload = request.Order ?? throw new InvalidOperationException("No order.");
        // A table-service order settles through the table path: it is already an order
        // in the tables, so the quick-service path below would open a second one for it.
        if (payload.OrderType != PosOrderMode.QuickService)
            return await SettleTableOrderAsync(deviceToken, userId, request);

        // This checks the settle right. PrepareOrderAsync separately checks the sell right, so the
        // cashier needs both.
        await RequireRightAsync(userId, AppActivity.Pos_Settle, "take payments at the POS");

        var preference = await GetPreferencesAsync() ?? throw new InvalidOperationException("Preferences are not configured.");
        using var cn = DapperConnection();
        if (cn.State == ConnectionState.Closed) cn.Open();
        using var transaction = cn.BeginTransaction();
        // These are declared outside the try because they are read after the commit for
        // e-invoicing and printing.
        int branchId;
        int terminalId;
        InvoiceMaster invoice;
        PosSettleResult result;
        try
        {
            var (device, menu, groups, items, mains) = await PrepareOrderAsync(cn, transaction, deviceToken, userId, payload);
            if (!device.CanSettle)
                throw new InvalidOperationException("This terminal does not take payments.");
            branchId = device.BranchId;
            terminalId = device.TerminalId;

            // A sale goes on the cashier's own drawer, so a shift must be open.
            var shift = await GetOpenShiftAsync(cn, transaction, userId)
                ?? throw new InvalidOperationException("Open your shift before taking payments.");
            // The shift's branch must match the device's, so the sale lands in the branch that
            // owns the drawer.
            if (shift.BranchId != device.BranchId)
                throw new InvalidOperationException("Your open shift is in another branch. Close it there first.");

            var setting = await LoadSettingAsync(cn, transaction);

            // --- the bill ---
            var presets = await ResolveQsDiscountsAsync(cn, transaction, device, payload, verifyApprovals: true);
            // BuildInvoiceAsync fills this list, one amount per preset in the same order. It is
            // read back by index below.
            var presetAmounts = new List<decimal>();
            invoice = await BuildInvoiceAsync(cn, transaction, device, payload, mains,
                setting, preference, userId, presets.Select(x => x.discount).ToList(), presetAmounts, items);
            invoice.PosShiftId = shift.Id;
            // Payments are checked against the total of the built invoice, not against any figure
            // sent by the client.
            var payments = await ResolvePaymentsAsync(cn, transaction, device, setting, request.Payments, invoice.TotalAmountWithTax);

            // POS days follow BusinessDayStartHour, so an after-midnight sale is still
            // the day it belongs to.
            var businessDate = LocalNow.AddHours(-setting.BusinessDayStartHour).Date;

            // --- the order row: new, or the open one being carried on ---
            if (payload.Id > 0)
            {
                // The lock holds the order against a parallel settle. A missing order, or one in
                // another branch, reads as null and is refused as not open.
                var existing = await cn.ExecuteScalarAsync<int?>(
                    "SELECT `Status` FROM `TblPosOrder` WHERE `Id` = @Id AND `BranchId` = @BranchId FOR UPDATE;",
                    new { Id = payload.Id, BranchId = device.BranchId }, transaction);
                if (existing != (int)PosOrderStatus.Open)
                    throw new InvalidOperationException("This order is no longer open.");
                // Existing lines are deleted and rebuilt from the priced lines, so the saved slip
                // matches what was billed.
                await cn.ExecuteAsync("DELETE FROM `TblPosOrderLine` WHERE `OrderId` = @Id;", new { Id = payload.Id }, transaction);
                await cn.ExecuteAsync(@"
UPDATE `TblPosOrder` SET `ServiceType` = @ServiceType, `CustomerId` = @CustomerId, `Note` = @Note, `Status` = @Status,
    `SettledAt` = UTC_TIMESTAMP(), `RowVersion` = `RowVersion` + 1
WHERE `Id` = @Id;",
                    new
                    {
                        Id = payload.Id,
                        ServiceType = (int)payload.ServiceType,
                        payload.CustomerId,
                        Note = payload.Note,
                        Status = (int)PosOrderStatus.Settled
                    }, transaction);
                // A carried-on order keeps the number it already had.
                payload.OrderNo = await cn.ExecuteScalarAsync<int>(
                    "SELECT `OrderNo` FROM `TblPosOrder` WHERE `Id` = @Id;", new { Id = payload.Id }, transaction);
            }
            else
            {
                payload.OrderNo = await NextOrderNoAsync(cn, transaction, device.BranchId, businessDate);
                payload.Id = await InsertOrderAsync(cn, transaction, device, payload, businessDate, userId, PosOrderStatus.Settled);
            }

            // The order id is known here in both branches, so the invoice can be linked to it.
            await InsertOrderLinesAsync(cn, transaction, payload.Id, mains, userId);
            invoice.PosOrderId = payload.Id;

            // Old discounts are replaced, not merged. Sequence starts at 1, and a missing amount
            // is written as 0.
            await cn.ExecuteAsync("DELETE FROM `TblPosOrderDiscount` WHERE `OrderId` = @Id;", new { Id = payload.Id }, transaction);
            for (var i = 0; i < presets.Count; i++)
                await cn.ExecuteAsync(@"
INSERT INTO `TblPosOrderDiscount` (`OrderId`, `DiscountId`, `Sequence`, `Amount`, `ApprovedBy`, `AppliedByUserId`)
VALUES (@OrderId, @DiscountId, @Sequence, @Amount, @ApprovedBy, @UserId);",
                    new
                    {
                        OrderId = payload.Id,
                        DiscountId = presets[i].discount.Id,
                        Sequence = i + 1,
                        Amount = presetAmounts.ElementAtOrDefault(i),
                        presets[i].approvedBy,
                        UserId = userId
                    }, transaction);

            // --- post the invoice and its payments against the shift, so the calling
            // cashier sees the sale in their shift report. ---
            await ZatcaPhase2Guard.EnsureReadyAsync(cn, transaction, "Invoice",
                invoice.CustomerId, invoice.Details.Select(d => d.TaxId), true,
                invoice.RoundOffAmount, invoice.TotalAdjustmentWithTax, invoice.CurrencyId,
                invoice.ExchangeRate, vchDate: invoice.VchDateTime);
            // The shift id is passed so the sale and its payments show in this cashier's shift
            // report.
            await PostSettlementAsync(cn, transaction, device, invoice, mains, items, payments,
                setting, preference, shift.Id, payload.Id, userId);

            await ActivityLogHelper.LogAsync(cn, transaction, "Invoice", invoice.Id, "Created",
                $"POS invoice {invoice.FullVchNo} (order #{payload.OrderNo}, terminal {device.TerminalName}) for {invoice.TotalAmountWithTax:N2}.",
                userId);

            transaction.Commit();

            result = new PosSettleResult
            {
                OrderId = payload.Id,
                OrderNo = payload.OrderNo,
                InvoiceId = invoice.Id,
                FullVchNo = invoice.FullVchNo,
                TotalAmount = invoice.TotalAmountWithTax,
                ChangeDue = payments.Sum(p => p.ChangeGiven)
            };
        }
        catch (Exception ex)
        {
            // The original exception stays as the inner one; only its message is copied.
            transaction.Rollback();
            throw new Exception(ex.Message, ex);
        }

        // This runs after the commit, so the sale stands whatever happens here.
        await DispatchEInvoiceAsync(invoice);

        // Printing is best-effort and outside the payment transaction: the sale is
        // settled, a printer that cannot take the job is reported, not rolled back.
        (result.ReceiptQueued, result.PrintWarning) = await QueuePrintsAfterSettleAsync(
            branchId, terminalId, invoice.Id, result.OrderId, userId);
        return result;
    }

    /// <summary>
    /// Resolves and validates the submitted payment lines: each tender must be an active
    /// one, lines with nothing to pay are dropped, negative amounts are refused, tips need
    /// the setting switched on, and only cash may be over-tendered — the excess becomes change.
    /// Each resolved line carries the account the payment posts to.
    /// </summary>
    private static async Task<List<ResolvedPayment>> ResolvePaymentsAsync(System.Data.IDbConnection cn,
        System.Data.IDbTransaction? transaction, DeviceTerminal device, PosSetting setting,
        List<PosPaymentInput> inputs, decimal billTotal)
    {
        // At least one line must pay a positive amount. A list with only tips is refused.
        if (inputs == null || !inputs.Any(p => p.Amount > 0))
            throw new InvalidOperationException("Enter the payment.");

        // Only active tenders are loaded, so an inactive tender id fails as "not available".
        var tenders = (await cn.QueryAsync<PosTender>(
                "SELECT * FROM `TblPosTender` WHERE `IsActive` = 1;", null, transaction))
            .ToDictionary(t => t.Id);
        var terminalAccounts = (await cn.QueryAsync<(int TenderId, int AccId)>(
                "SELECT `TenderId`, `AccId` FROM `TblPosTerminalTender` WHERE `TerminalId` = @Id;",
                new { Id = device.TerminalId }, transaction))
            .ToDictionary(x => x.TenderId, x => x.AccId);

        var resolved = new List<ResolvedPayment>();
        // Lines with no positive amount and no positive tip are dropped before the checks below.
        foreach (var input in inputs.Where(p => p.Amount > 0 || p.TipAmount > 0))
        {
            if (!tenders.TryGetValue(input.TenderId, out var tender))
                throw new InvalidOperationException("One of the payment types is not available.");
            if (input.Amount < 0 || input.TipAmount < 0 || input.Tendered < 0)
                throw new InvalidOperationException("Payment amounts cannot be negative.");
            if (input.TipAmount > 0 && !setting.EnableTips)
                throw new InvalidOperationException("Tips are switched off in POS Settings.");

            // The account is chosen in this order: the terminal's own mapping for the tender, then
            // the tender's account. Cash with neither falls back to the device's cash account,
            // then the settings one.
            var accId = terminalAccounts.TryGetValue(tender.Id, out var termAcc) ? termAcc : tender.AccId;
            if (tender.TenderType == PosTenderType.Cash && accId == null)
                accId = device.AccIdCash ?? setting.AccIdCash;
            // Every payment method posts a debit, so each must resolve to a ledger: cash
            // to the drawer, a card or wallet to its bank / clearing account.
            if (accId == null || accId <= 0)
                throw new InvalidOperationException($"No account is set for {tender.Name}. Set it on the terminal or the payment type.");

            var r = new ResolvedPayment
            {
                TenderId = tender.Id,
                TenderType = tender.TenderType,
                TenderName = tender.Name,
                AccId = accId.Value,
                Amount = Math.Round(input.Amount, 4),
                TipAmount = Math.Round(input.TipAmount, 4),
                RefNo = string.IsNullOrWhiteSpace(input.RefNo) ? null : input.RefNo.Trim()[..Math.Min(60, input.RefNo.Trim().Length)],
            };
            if (tender.TenderType == PosTenderType.Cash)
            {
                // The tendered amount is never below amount plus tip. Example: amount 47.50, tip
                // 2.50, tendered 60 gives change 10.00. Tendered 0 is raised to 50.00, with no
                // change.
                r.Tendered = Math.Max(Math.Round(input.Tendered, 4), r.Amount + r.TipAmount);
                r.ChangeGiven = r.Tendered - r.Amount - r.TipAmount;
            }
            else
                r.Tendered = r.Amount + r.TipAmount;
            resolved.Add(r);
        }

        // Tips and change are outside this sum; only Amount has to match the bill. Example: a bill
        // of 100.00 paid 99.99 misses by 0.01 and is refused.
        var tendered = resolved.Sum(p => p.Amount);
        // The order total is an exact sum of rounded line amounts, so a card that must
        // cover it to the cent is compared at the cent as well.
        if (Math.Abs(tendered - billTotal) > 0.005m)
            throw new InvalidOperationException(tendered < billTotal
                ? $"The payments ({tendered:N2}) do not cover the bill ({billTotal:N2})."
                : $"The payments ({tendered:N2}) are more than the bill ({billTotal:N2}). Only cash can give change.");
        return resolved;
    }

    /// <summary>Next order number for the branch and business day. Read under FOR UPDATE so
    /// two concurrent settles cannot both claim the same number.</summary>
    private static async Task<int> NextOrderNoAsync(System.Data.IDbConnection cn,
        System.Data.IDbTransaction transaction, int branchId, DateTime businessDate)
    {
        // MAX over no rows gives null, so the first order of a business day is number 1.
        return await cn.ExecuteScalarAsync<int>(@"
SELECT COALESCE(MAX(`OrderNo`), 0) + 1 FROM `TblPosOrder` WHERE `BranchId` = @BranchId AND `BusinessDate` = @Date FOR UPDATE;",
            new { BranchId = branchId, Date = businessDate }, transaction);
    }

    /// <summary>Inserts the order header. A settled order gets its settle time stamped;
    /// any other status leaves it empty.</summary>
    private static async Task<int> InsertOrderAsync(System.Data.IDbConnection cn,
        System.Data.IDbTransaction transaction, DeviceTerminal device, PosOrder order,
        DateTime businessDate, int userId, PosOrderStatus status)
    {
        // LAST_INSERT_ID is per connection, so this returns the id of the row just inserted.
        return await cn.ExecuteScalarAsync<int>(@"
INSERT INTO `TblPosOrder` (`BranchId`, `TerminalId`, `BusinessDate`, `OrderNo`, `OrderType`, `ServiceType`, `TableId`, `Guests`, `CustomerId`, `WaiterUserId`,
    `Status`, `Note`, `SettledAt`)
VALUES (@BranchId, @TerminalId, @BusinessDate, @OrderNo, @OrderType, @ServiceType, @TableId, @Guests, @CustomerId, @UserId,
    @Status, @Note, CASE WHEN @Status = 3 THEN UTC_TIMESTAMP() ELSE NULL END);
SELECT LAST_INSERT_ID();",
            new
            {
                BranchId = device.BranchId,
                TerminalId = device.TerminalId,
                BusinessDate = businessDate,
                OrderNo = order.OrderNo,
                OrderType = (int)order.OrderType,
                ServiceType = (int)order.ServiceType,
                TableId = order.TableId,
                Guests = Math.Max(0, order.Guests),
                order.CustomerId,
                UserId = userId,
                Status = (int)status,
                Note = string.IsNullOrWhiteSpace(order.Note) ? null : order.Note.Trim()
            }, transaction);
    }

    /// <summary>The order slip: one row per priced main, with its modifiers linked to it,
    /// numbered from <paramref name="firstLineNo"/>.</summary>
    private static async Task InsertOrderLinesAsync(System.Data.IDbConnection cn, System.Data.IDbTransaction transaction,
        int orderId, List<PricedLine> mains, int userId, int firstLineNo = 1)
    {
        // Numbering runs across mains and their modifiers together. Two mains with one modifier
        // each, starting at 1, get 1, 2, 3, 4.
        var lineNo = firstLineNo;
        foreach (var main in mains)
        {
            var line = main.Line;
            // The main row is inserted first, so its id exists to be used as the ParentLineId of
            // its modifiers.
            line.Id = await InsertLineRowAsync(line, null);
            foreach (var mod in main.Children)
            {
                var sub = mod.Line;
                sub.Id = await InsertLineRowAsync(sub, main.Line.Id);
            }
        }

        // Every row starts with kitchen status 0 and no first-sent time, whatever the line held in
        // memory.
        async Task<int> InsertLineRowAsync(PosOrderLine line, int? parentLineId) =>
            await cn.ExecuteScalarAsync<int>(@"
INSERT INTO `TblPosOrderLine` (`OrderId`, `ParentLineId`, `LineNo`, `ItemId`, `ItemName`, `ItemNameAlt`, `IsCombo`, `ParentButtonId`, `Qty`, `UnitId`, `BaseQty`, `UnitPrice`,
    `LineTotal`, `DiscountAmount`, `NetAmount`, `KitchenStatus`, `KitchenRouteId`, `KitchenFirstSentAt`,
    `LineKind`, `PortionId`, `Price`, `ModifierOptionId`, `ComboOptionId`, `NoteText`, `CreatedByUserId`)
VALUES (@OrderId, @ParentLineId, @LineNo, @ItemId, @ItemName, @ItemNameAlt, @IsCombo, @ParentButtonId, @Qty, @UnitId, @BaseQty, @UnitPrice,
    @LineTotal, @Discount, @Net, 0, @Route, NULL, @LineKind, @PortionId, @Price, @ModifierOptionId, @ComboOptionId, @NoteText, @UserId);
SELECT LAST_INSERT_ID();",
                new
                {
                    OrderId = orderId,
                    ParentLineId = parentLineId,
                    LineNo = lineNo++,
                    line.ItemId,
                    ItemName = line.ItemName,
                    ItemNameAlt = string.IsNullOrWhiteSpace(line.ItemNameAlt) ? null : line.ItemNameAlt.Trim(),
                    IsCombo = (byte)line.LineType,
                    ParentButtonId = line.ParentButtonId,
                    line.Qty,
                    line.UnitId,
                    line.BaseQty,
                    line.UnitPrice,
                    line.LineTotal,
                    Discount = line.DiscountAmount,
                    Net = line.NetAmount,
                    Route = line.KitchenRouteId,
                    LineKind = (int)line.LineKind,
                    line.PortionId,
                    line.Price,
                    line.ModifierOptionId,
                    line.ComboOptionId,
                    line.NoteText,
                    UserId = userId
                }, transaction);
    }
}
