using System.Data;
using System.Text.Json;
using Dapper;
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.TransactionRep;
using FiscalApp.Models;
using FiscalApp.Models.CommonModels;
using FiscalApp.Models.PosModels;
using FiscalApp.Models.TransModels;
using FiscalApp.Models.TransModels.FinancialModels;
using FiscalApp.Models.TransModels.SalesModels;
using FiscalApp.Lib.Services;
using FiscalApp.Models.EInvoicingModels;

namespace FiscalApp.Lib.Repositories.PosRepo;

/// <summary>
/// The POS sales flow - opening a shift, taking payment, and closing the day. It lives in
/// this part; the first half (devices, catalog, shared lookups) is in the other part.
/// </summary>
/// <remarks>
/// Posting is deliberately *reused*, not re-implemented: a Pos sale is saved as a
/// confirmed <see cref="FiscalApp.Models.SalesModels.SalesInvoiceDto"/> and handed to
/// <see cref="SalesIvRepo.InsertAsync"/>, which re-prices the lines on the database side,
/// raises the stock movements the frontends relieve stock with, and posts the journals.
/// A second copy of that maths for one screen is where these wrong by a whole line amount.
/// 
/// What Pos adds on top is the pairing: the invoice is an ordinary row, and one
/// <c>TblPosOrder</c> is wrapped round it.
/// 
/// Atomicity is the <see cref="ItemTransactionRepoBase.DapperConnection"/> singleton, not 
/// <c>UnitOfWork</c>: everything here runs on <c>DapperConnection()</c>, and that accessor hands
/// back one long-lived connection for the life of the process. Holding UnitOfWork's
/// <see cref="IDbTransaction"/> alongside it would mean two transactions trying to share
/// it and neither being able to commit reliably, which is exactly how a half-paid order
/// gets written.
/// </remarks>
public partial class PosSaleRepository : ItemTransactionRepoBase, IPosSaleRepository
{
    // <summary>
    // The refund's own ledger movements - a reversal, not a reuse of the return's one. It is
    // built against an existing invoice line rather than a selected item, so the selected-item
    // path in BuildPostingAsync (which wants an item name and an increasing running cost) opens
    // no door for it: there is neither to offer.
    //
    // The income and the tax are reversed *for the lines that are taxable*, as
    // CreditNoteService.BuildEntries does and with the same test. That is the point an audit
    // will be read from: a VAT-exempt line's income sat on the invoice alone, the return reversed
    // it alone, and the net figure printed on the note itself swung the balance.
    //
    // What is reversed for all lines, and why the naive version of this method was wrong:
    // the tender account was debited with nothing crediting it back. The invoice's
    // return of the stock is rerun FIFO from whatever cost the layers hold now,
    // which is not the unit cost the customer bought at once a later purchase has
    // landed, and the difference was booked on no account at all.
    // 
    // The stock is never written by this method: SalesReturn already did that and posted
    // its own balancing entry, which is why the journal below only reverses the
    // *valuation* - and only for the quantity the note credits, OriginalQty being
    // the line's own cap.
    // </summary>
    private async Task PostRefundJournalAsync(IDbConnection cn, IDbTransaction transaction, CreditNoteMaster note, List<ReturnDetailRow> rowOf, List<ReturnDetailRow> invoiceDetails, List<ResolvedPayment> refunds, Preference preference)
    {
        // Every leg is gathered here and stamped with the shared fields below, so the whole refund
        // goes to PostJournalEntriesAsync in one call.
        var rows = new List<JournalEntry>();

        // One credit per tender account and name, because the refund is paid out of that tender.
        // Two cash refunds of 10.00 and 5.00 become a single credit of 15.00.
        foreach (var by in refunds.GroupBy(p => (p.AccId, p.TenderName)))
        {
            rows.Add(JE(by.Key.AccId, 0m, by.Sum(p => p.Amount), $"Refund {by.Key.TenderName}", null));
        }

        // Item facts are loaded for the invoice's items as well as the note's. The
        // componentised-parent lookup below indexes by the parent invoice line's ItemId, and that
        // item need not appear on the note.
        var items = await LoadItemFactsAsync(cn, transaction,
            note.Details.Select(d => d.ItemId).Concat(invoiceDetails.Select(d => d.ItemId)));

        // Only lines with a taxable amount reverse income, with one debit per item. A line whose
        // taxable amount is zero adds no income row.
        foreach (var by in note.Details.Where(d => d.LineTaxableAmount != 0).GroupBy(d => d.ItemId))
        {
            var item = items[by.Key];
            // A missing income account fails the whole posting rather than letting through a
            // journal that has the tender credit but no income leg.
            if (item.AccIdIncome is null)
            {
                throw new InvalidOperationException($"{item.ItemName} has no income account.");
            }
            rows.Add(JE(item.AccIdIncome.Value, by.Sum(d => d.LineTaxableAmount), 0m, "Income Reversal", item.ItemId));
        }

        // Lines are grouped by tax template, so the payable account is read once per template
        // rather than once per line.
        foreach (var by in note.Details.Where(d => d.LineTaxAmount != 0).GroupBy(d => d.TaxId))
        {
            var acc = await cn.ExecuteScalarAsync<int?>(
                "SELECT `PayableAccId` FROM `TblTaxTemplate` WHERE `Id` = @Id;",
                new { Id = by.Key }, transaction);
            if (acc is null)
            {
                throw new InvalidOperationException("A sales tax has no payable account.");
            }
            rows.Add(JE(acc.Value, by.Sum(d => d.LineTaxAmount), 0m, "Tax Reversal", null));
        }

        // A zero round-off adds no row, so no round-off account is needed in that case.
        if (note.RoundOffAmount != 0)
        {
            // A positive round-off is debited to the round-off account, a negative one credited.
            if (preference.AccIdRoundOff is null)
            {
                throw new InvalidOperationException("Default Round Off account is not configured in Preferences.");
            }
            // A round-off of 0.03 posts a 0.03 debit, and one of -0.02 posts a 0.02 credit.
            rows.Add(JE(preference.AccIdRoundOff.Value,
                note.RoundOffAmount > 0 ? note.RoundOffAmount : 0,
                note.RoundOffAmount < 0 ? -note.RoundOffAmount : 0,
                "Round Off", null));
        }

        // This is the value actually posted for the note's inbound stock, keyed by credit note
        // detail Id. A line with no posted movement reads as 0 and is skipped below.
        var costOf = await GetPostedValueByDetailAsync(cn, transaction, "CreditNote", note.Id, StockFlow.In);
        for (var i = 0; i < note.Details.Count; i++)
        {
            // Rounded to 4 places so that the asset and COGS legs carry the same figure.
            var refunded = Math.Round(costOf.GetValueOrDefault(note.Details[i].Id), 4);
            // With no valued stock coming back, there is nothing to reverse, so the line posts no
            // inventory or COGS rows.
            if (refunded == 0)
            {
                continue;
            }

            // A componentised parent carries no TblInvoiceStock row of its own, and its return
            // credits its components instead: against a recipe the sale explodes, off the named
            // parent instead (the same follow-through the repricing above makes).
            var row = rowOf[i];
            // rowOf is read by position, so it must stay aligned one to one with note.Details. For
            // a component line (LineKind 3), COGS is credited to the parent's item and the asset
            // debit goes to the component itself. First throws if the parent line is not among
            // invoiceDetails.
            var source = row.LineKind == 3 && row.ParentDetailId is { } parentId
                ? items[invoiceDetails.First(x => x.Id == parentId).ItemId]
                : items[note.Details[i].ItemId];
            var item = items[note.Details[i].ItemId];

            // The two rows carry equal amounts, so each line balances on its own. A refunded value
            // of 12.50 posts Dr asset 12.50 and Cr COGS 12.50.
            rows.Add(JE(item.AccIdAsset ?? throw new InvalidOperationException($"{item.ItemName} has no inventory (asset) account."),
                refunded, 0m, "Inventory Return", item.ItemId));
            rows.Add(JE(source.AccIdCogs ?? throw new InvalidOperationException($"{source.ItemName} has no cost of sales account."),
                0m, refunded, "COGS Reversal", source.ItemId));
        }

        // The date, reference, branch and customer come from the note, and every narration gets
        // the note's number as a prefix.
        foreach (var row in rows)
        {
            row.TranDate = note.VchDateTime; row.RefType = "CreditNote"; row.RefTrId = note.Id;
            row.BranchId = note.BranchId; row.ClientId = note.CustomerId;
            row.Narration = $"Credit Note {note.FullVchNo} - {row.Narration}";
        }
        await PostJournalEntriesAsync(cn, transaction, rows);
    }
    
    /// <summary>
    /// A dispatch failure does not escape this method: the catch records a Failed e-invoice row for
    /// the note instead. An exception thrown by the failure upsert itself still propagates.
    /// </summary>
    private async Task DispatchCreditNoteEInvoiceAsync(CreditNoteMaster model)
{
    try
    {
        // The config is read before submission, so a config failure also ends up as a Failed
        // record.
        var config = await _eInvoiceDispatch.GetTenantConfigAsync();
        var result = await _eInvoiceDispatch.ProcessDocumentAsync(model);
        // Save the e-invoice record
        await _eInvoiceRecordRepo.UpsertAsync(new EInvoiceRecord
        {
            RefType           = "CreditNote",
            RefTrId           = model.Id,
            Uuid              = result.Uuid,
            Hash              = result.Hash,
            QrCode            = result.QrCodeBase64,
            Status            = result.Status,
            ResponseLog       = result.RawResponse ?? result.ErrorMessage,
            SubmittedAt       = DateTime.UtcNow,
            // Snapshot audit: the seller identity as it stood at submission. Regime falls back
            // to the tenant config when the result names none.
            Icv               = result.Icv,
            Pih               = result.Pih,
            Regime            = result.Regime ?? config.Regime,
            CountryCodeSnapshot     = config.CountryCode,
            SellerNameEnSnapshot    = config.SellerNameEn,
            SellerNameArSnapshot    = config.SellerNameAr,
            SellerVatNumberSnapshot = config.SellerVatNumber,
        });
    }
    catch (Exception ex)
    {
        // The failure record carries no QR code or seller snapshot, so a receipt read after a
        // failure prints without a QR image.
        await _eInvoiceRecordRepo.UpsertAsync(new EInvoiceRecord
        {
            RefType     = "CreditNote",
            RefTrId     = model.Id,
            Status      = EInvoiceStatus.Failed,
            ResponseLog = ex.Message,
            SubmittedAt = DateTime.UtcNow
        });
    }
}
/// <summary>
/// The device and the cashier's access are checked before anything is read. The note is then scoped
/// to the device's branch, so a note from another branch comes back as nothing.
/// </summary>
public async Task<PosReceipt> GetRefundReceiptAsync(string deviceToken, int userId, int creditNoteId)
    {
        using var cn = DapperConnection();
        // The connection is opened only when it is closed, because DapperConnection may hand back
        // one that is already open.
        if (cn.State == ConnectionState.Closed)
        {
            cn.Open();
        }
        var device = await ResolveDeviceAsync(cn, null, deviceToken);
        await EnsureUserOnTerminalAsync(cn, null, device, userId);
 
        return await LoadRefundReceiptAsync(cn, creditNoteId, device.BranchId);
    }

    /// <summary>
    /// Returns null when the note does not exist, belongs to another branch, has no PosTerminalId,
    /// or has a source invoice that is not tied to a POS order (the inner joins drop it).
    /// </summary>
    internal static async Task<PosReceipt?> LoadRefundReceiptAsync(IDbConnection cn, int creditNoteId, int branchId)
    {
        // TblCreditNoteMaster is PosTerminalId-exclusive: a note is either a Lane refund or an
        // admin return against the ledger, and this is a Lane receipt.
        var receipt = await cn.QuerySingleOrDefaultAsync<PosReceipt>(
            """
            SELECT n.`FullVchNo`, n.`VchDateTime`, n.`TotalTaxableAmount` AS TaxableAmount,
                   n.`TotalTaxAmount` AS TaxAmount, 0 AS DiscountAmount,
                   n.`RoundOffAmount`, n.`TotalAmountWithTax` AS TotalAmount, o.`OrderNo`,
                   o.`ServiceType`, b.`Name` AS BranchName, b.`Address` AS BranchAddress,
                   t.`Name` AS TerminalName, u.`Name` AS CashierName, c.`ClientName` AS CustomerName,
                   COALESCE(tc.`CompanyRegName`, tc.`Name`) AS CompanyName, tc.`CompanyRegRegionalName` AS CompanyNameRegional, tc.`CompanyVatRegNumber` AS VatNumber
            FROM `TblCreditNoteMaster` n
            INNER JOIN `TblInvoiceMaster` m ON m.`Id` = n.`SourceInvoiceId`
            INNER JOIN `TblPosOrder` o ON o.`Id` = m.`PosOrderId`
            INNER JOIN `TblBranch` b ON b.`Id` = n.`BranchId`
            LEFT JOIN `TblPosTerminal` t ON t.`Id` = n.`PosTerminalId`
            LEFT JOIN `TblAppUser` u ON u.`Id` = n.`UserIdAdd`
            LEFT JOIN `TblClient` c ON c.`Id` = n.`CustomerId`
            LEFT JOIN (SELECT * FROM `TblTenantCompany` LIMIT 1) tc ON 1 = 1
            WHERE n.`Id` = @Id AND n.`BranchId` = @BranchId AND n.`PosTerminalId` IS NOT NULL;
            """,
            new { Id = creditNoteId, BranchId = branchId });
        if (receipt is null)
        {
            return null;
        }
        // The flag is set only after the header is found, so a null result never carries it.
        receipt.IsCreditNote = true;

        // Lines print in LineNo order. A line whose invoice detail has a parent prints as a child,
        // and a null description prints as empty text.
        receipt.Lines = (await cn.QueryAsync<(string Description, decimal Qty, decimal LineAmountWithTax, int? ParentDetailId)>(
            """
            SELECT cd.`Description`, cd.`Qty`, cd.`LineAmountWithTax`, d.`ParentDetailId`
            FROM `TblCreditNoteDetail` cd INNER JOIN `TblInvoiceDetail` d ON d.`Id` = cd.`SourceInvoiceDetailId`
            WHERE cd.`CreditNoteId` = @Id ORDER BY cd.`LineNo`;
            """,
            new { Id = creditNoteId }))
            .Select(l => new PosReceiptLine { Text = l.Description ?? "", Qty = l.Qty, Amount = l.LineAmountWithTax, IsChild = l.ParentDetailId is not null }).ToList();
        // The stored amount's sign is flipped for printing, so a stored -20.00 shows as 20.00.
        receipt.Payments = (await cn.QueryAsync<(string TenderName, decimal Amount)>(
            """
            SELECT t.`Name`, -p.`Amount` FROM `TblPosPayment` p INNER JOIN `TblPosTender` t ON t.`Id` = p.`TenderId` WHERE p.`CreditNoteId` = @Id ORDER BY p.`Id`;
            """,
            new { Id = creditNoteId }))
            .Select(p => new PosReceiptPayment { TenderName = p.TenderName, Amount = p.Amount }).ToList();

        // Only the newest e-invoice row for the note is read. A null or empty QR produces no image
        // rather than an empty one.
        var qr = await cn.ExecuteScalarAsync<string?>(
            "SELECT `QrCode` FROM `TblEInvoiceRecord` WHERE `RefType` = 'CreditNote' AND `RefTrId` = @Id ORDER BY `Id` DESC LIMIT 1;",
            new { Id = creditNoteId });
        receipt.QrCodeBase64 = string.IsNullOrEmpty(qr) ? null : QrCodeHelper.GenerateQrImageBase64(qr!);

        return receipt;
    }
    // ------------------------------------------------------------------------
    // Shift
    // ------------------------------------------------------------------------
 
    private static async Task<PosShift?> GetOpenShiftAsync(IDbConnection cn, IDbTransaction? transaction, int userId)
        => await cn.QuerySingleOrDefaultAsync<PosShift>(
            """
            SELECT s.*, u.`Name` AS UserName, b.`Name` AS BranchName
            FROM `TblPosShift` s
            INNER JOIN `TblAppUser` u ON u.`Id` = s.`UserId`
            INNER JOIN `TblBranch` b ON b.`Id` = s.`BranchId`
            WHERE s.`UserId` = @UserId AND s.`Status` = @Open
            ORDER BY s.`Id` DESC LIMIT 1;
            """,
            new { UserId = userId, Open = (int)PosShiftStatus.Open },
            transaction);
 
    /// <summary>The terminal's own drawer for cash in and out; the till's default for a terminal that never named one.</summary>
    private static async Task<int> TerminalCashAccountAsync(IDbConnection cn, IDbTransaction transaction, int terminalId, PosSetting setting)
    {
        // If the terminal row is missing, this reads null and falls back to the POS setting, the
        // same as for a terminal with no cash account.
        var account = await cn.ExecuteScalarAsync<int?>(
            "SELECT `AccIdCash` FROM `TblPosTerminal` WHERE `Id` = @Id;",
            new { Id = terminalId },
            transaction);
        account ??= setting.AccIdCash;
        return account ?? throw new InvalidOperationException("No cash account is set for this terminal or in POS Settings.");
    }
 
    private static JournalEntry ShiftRow(string refType, int refTrId, int branchId, int accId, decimal dr, decimal cr, string narration)
        => new()
        {
            TranDate = DateTime.Now,   // the shift's clock, not the UTC one the invoice rows use
            AccId = accId,
            DrAmount = Math.Round(dr, 4),
            CrAmount = Math.Round(cr, 4),
            RefType = refType,
            RefTrId = refTrId,
            Narration = narration,
            BranchId = branchId
        };
 
    /// <summary>
    /// Opens the signed-in cashier's shift on this terminal, with its opening float.
    /// </summary>
    /// <remarks>
    /// The float is taken out of the main cash/safe account and put in front of the
    /// cashier - two journals that net to zero, so the drawer's cash account agrees
    /// with the cash the cashier says they count out at the end, which is what
    /// <see cref="GetShiftReportAsync"/> reconciles against.
    /// </remarks>
    public async Task<PosShift> OpenShiftAsync(string deviceToken, int userId, PosOpenShiftRequest request)
    {
        // The right is checked before any connection or transaction is opened.
        await RequireRightAsync(userId, AppActivity.PosSettle, "open a shift");
 
        // A zero float is allowed. The shift then opens with no journal and needs no safe account.
        if (request.OpeningFloat < 0)
        {
            throw new InvalidOperationException("The opening float cannot be negative.");
        }
 
        using var cn = DapperConnection();
        if (cn.State == ConnectionState.Closed)
        {
            cn.Open();
        }
        // The open-shift check, the insert, the float journal and the log share one transaction,
        // so a failure leaves no shift without its float posting.
        using var transaction = cn.BeginTransaction();
        try
        {
            var device = await ResolveDeviceAsync(cn, transaction, deviceToken);
            await EnsureUserOnTerminalAsync(cn, transaction, device, userId);

            if (!device.CanSettle)
            {
                throw new InvalidOperationException("This terminal does not take payments, so it needs no shift.");
            }

            // The lookup is by user, not terminal. A cashier has at most one open shift, wherever
            // it was opened.
            if (await GetOpenShiftAsync(cn, transaction, userId) is not null)
            {
                throw new InvalidOperationException("You already have an open shift.");
            }

            // LAST_INSERT_ID in the same batch returns the Id of the row just inserted.
            var shiftId = await cn.ExecuteScalarAsync<int>(
                """
                INSERT INTO `TblPosShift` (`UserId`, `BranchId`, `OpenedAt`, `OpenedOnTerminalId`, `OpeningFloat`, `Status`)
                VALUES (@UserId, @BranchId, UTC_TIMESTAMP(), @TerminalId, @Float, @Open);
                SELECT LAST_INSERT_ID();
                """,
                new
                {
                    UserId = userId,
                    device.BranchId,
                    TerminalId = device.TerminalId,
                    Float = Math.Round(request.OpeningFloat, 4),
                    Open = (int)PosShiftStatus.Open
                },
                transaction);

            if (request.OpeningFloat > 0)
            {
                var setting = await LoadSettingAsync(cn, transaction);
                // The safe account is required only when there is a float to move.
                var safe = setting.AccIdShiftTransfer
                    ?? throw new InvalidOperationException("Set the main cash / safe account in POS Settings before opening a shift with a float.");
                var cash = await TerminalCashAccountAsync(cn, transaction, device.TerminalId, setting);

                // A float of 200.00 posts Dr drawer cash 200.00 and Cr safe 200.00, netting to
                // zero.
                await PostJournalEntriesAsync(cn, transaction, new List<JournalEntry>
                {
                    ShiftRow("PosShift", shiftId, device.BranchId, cash, request.OpeningFloat, 0, $"POS shift {shiftId} - opening float"),
                    ShiftRow("PosShift", shiftId, device.BranchId, safe, 0, request.OpeningFloat, $"POS shift {shiftId} - opening float")
                });
            }

            await ActivityLogHelper.LogAsync(cn, transaction, "PosShift", shiftId, "Opened",
                    $"Shift opened on {device.TerminalName} with float {request.OpeningFloat:N2}.", userId);
            transaction.Commit();
        }
        catch (Exception ex)
        {
            // Rolled back before rethrowing. The message is kept and the original exception rides
            // along as the inner one.
            transaction.Rollback();
            throw new Exception(ex.Message, ex);
        }

        // Read after the commit, so this is the shift just opened, as the newest open shift for
        // the user.
        using var read = DapperConnection();
        return await GetOpenShiftAsync(read, null, userId);
    }
 
    /// <summary>
    /// Takes cash out of the drawer to a chosen account, or puts cash in.
    /// </summary>
    /// <remarks>
    /// Goes against the *terminal's* cash account (<see cref="PosTerminal.AccIdCash"/>, falling
    /// back to the till's default), not the cashier's shift one - the drawer is the terminal's,
    /// and a cash out taken against the wrong account leaves the drawer's own 'show' agreeing
    /// with the cash the cashier counts, which is the close-out's whole check, while the real
    /// drawer is still short.
    /// 
    /// The contra is whatever debt the cashier has at hand - a supplier, an expense, a loan
    /// (<see cref="SqlSchema.EnsurePosLookupsAsync"/> 29.6), not one fixed account: cash out
    /// is bad enough without filing it somewhere wrong, and the backoffice side has no
    /// restriction on how to record its own.
    /// </remarks>
    public async Task CashMovementAsync(string deviceToken, int userId, PosCashMovementRequest request)
    {
        await RequireRightAsync(userId, AppActivity.PosSettle, "take cash in or out");
 
        // Direction comes from MovementType, never from the sign, so zero and negative amounts are
        // rejected.
        if (request.Amount <= 0)
        {
            throw new InvalidOperationException("Enter the amount.");
        }
        // IsDefined rejects integer values that are outside the enum.
        if (!Enum.IsDefined(request.MovementType))
        {
            throw new InvalidOperationException("Choose cash in or cash out.");
        }
 
        using (var cn = DapperConnection())
        {
            if (cn.State == ConnectionState.Closed)
            {
                cn.Open();
            }
            using var transaction = cn.BeginTransaction();
            try
            {
                var device = await ResolveDeviceAsync(cn, transaction, deviceToken);
                await EnsureUserOnTerminalAsync(cn, transaction, device, userId);
 
                // A movement needs the cashier's open shift, and that shift must be in the
                // device's branch.
                var shift = await GetOpenShiftAsync(cn, transaction, userId)
                    ?? throw new InvalidOperationException("Open your shift first.");
                if (shift.BranchId != device.BranchId)
                {
                    throw new InvalidOperationException("Your open shift is in another branch.");
                }
 
                // The contra must be an active posting account. Group accounts and inactive ones
                // are refused.
                var isAccount = await cn.ExecuteScalarAsync<int>(
                    "SELECT COUNT(*) FROM `TblAccount` WHERE `Id` = @Id AND `IsGroup` = 0 AND `IsActive` = 1;",
                    new { Id = request.ContraAccId },
                    transaction);
                if (isAccount == 0)
                {
                    throw new InvalidOperationException("Choose the account the cash goes to or comes from.");
                }
 
                var setting = await LoadSettingAsync(cn, transaction);
                var cash = await TerminalCashAccountAsync(cn, transaction, device.TerminalId, setting);
                // With the same account on both sides, the journal would move nothing.
                if (cash == request.ContraAccId)
                {
                    throw new InvalidOperationException("The other account cannot be the drawer's own cash account.");
                }
 
                // Whitespace-only notes become null. Others are trimmed and cut to 300 characters.
                var note = string.IsNullOrWhiteSpace(request.Note) ? null : request.Note.Trim()[..Math.Min(300, request.Note.Trim().Length)];
 
                // A ReasonId of zero or less is stored as null.
                var movementId = await cn.ExecuteScalarAsync<int>(
                    """
                    INSERT INTO `TblPosCashMovement` (`ShiftId`, `TerminalId`, `MovementType`, `Amount`, `ContraAccId`, `ReasonId`, `Note`, `UserId`)
                    VALUES (@ShiftId, @TerminalId, @MovementType, @Amount, @ContraAccId, @ReasonId, @Note, @UserId);
                    SELECT LAST_INSERT_ID();
                    """,
                    new
                    {
                        ShiftId = shift.Id,
                        TerminalId = device.TerminalId,
                        MovementType = (int)request.MovementType,
                        Amount = Math.Round(request.Amount, 4),
                        ContraAccId = request.ContraAccId,
                        ReasonId = request.ReasonId is > 0 ? request.ReasonId : (int?)null,
                        Note = note,
                        UserId = userId
                    },
                    transaction);
 
                // Any defined type other than In posts as cash out.
                var isIn = request.MovementType == PosCashMovementType.In;
                // The narration is the human-readable trail - the reason lookup (29.28)
                // is a label, not a substitute for what was actually done.
                var narration = "POS cash " + (isIn ? "in" : "out") + " - " + (note ?? device.TerminalName);

                // A cash out of 50.00 posts Dr contra 50.00 and Cr drawer 50.00. A cash in
                // reverses both sides.
                await PostJournalEntriesAsync(cn, transaction, new List<JournalEntry>
                {
                    // Cash in puts cash in the drawer (debit the drawer, credit the other side)
                    ShiftRow("PosCashMovement", movementId, device.BranchId, cash, isIn ? request.Amount : 0, isIn ? 0 : request.Amount, narration),
                    ShiftRow("PosCashMovement", movementId, device.BranchId, request.ContraAccId, isIn ? 0 : request.Amount, isIn ? request.Amount : 0, narration)
                });
 
                // Logged against the shift, not the movement, so the shift's trail lists every
                // cash in and out.
                await ActivityLogHelper.LogAsync(cn, transaction, "PosShift", shift.Id, isIn ? "CashIn" : "CashOut",
                        $"{narration}: {request.Amount:N2}.", userId);
                transaction.Commit();
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
        }
    }
 
    /// <summary>The signed-in cashier's open shift, with what the drawer should hold.</summary>
    public async Task<PosShiftReport> GetShiftReportAsync(string deviceToken, int userId)
    {
        using var cn = DapperConnection();
        if (cn.State == ConnectionState.Closed)
        {
            cn.Open();
        }
 
        // Read-only, so no transaction is opened and null is passed throughout.
        var device = await ResolveDeviceAsync(cn, null, deviceToken);
        await EnsureUserOnTerminalAsync(cn, null, device, userId);
 
        var shift = await GetOpenShiftAsync(cn, null, userId)
            ?? throw new InvalidOperationException("You have no open shift.");
        return await BuildShiftReportAsync(cn, null, shift);
    }
    
}
