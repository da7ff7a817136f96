/*
 * Stores, edits and cancels vendor payments that settle bills and opening balances, and serves the
 * list, detail, open-document and open-credit reads behind them. Each write runs in one
 * transaction. Validate normalises the model and loads the shared preference field.
 * PrepareAllocationsAsync locks and checks every referenced document and sets the adjusted,
 * written-off and excess totals. PostPaymentAsync then writes allocation rows, refreshes document
 * statuses, consumes applied credit, stores any excess as a vendor credit and posts a
 * base-currency journal. An edit passes EnsureChangeAllowedAsync and undoes the old credit effects
 * and allocation rows before preparing and posting again on the same Id, while a cancel passes the
 * same guard, reverses the journal and credit effects, marks the payment cancelled and recomputes
 * each settled document's status.
 */
using System.Data;
using Dapper;
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models;
using FiscalApp.Models.CommonModels;
using FiscalApp.Models.NonDBModels;
using FiscalApp.Models.TransModels.FinancialModels;
using FiscalApp.Models.TransModels.PurchaseModels;
using FiscalApp.Models.UiModels;

namespace FiscalApp.Lib.Repositories.TransactionRep
{
    /// <summary>
    /// Bill payments to vendors. One payment can settle several bills and opening balances,
    /// partially or in full, and whatever is paid beyond the allocations becomes a vendor credit.
    /// Realised exchange gain/loss between the bill rate and the payment rate is posted against
    /// <c>Preference.AccIdRealizedExchangeGainLoss</c>.
    /// </summary>
    public class VendorPaymentRepository : TransactionRepoBase, IVendorPaymentRepository
    {
        /// <summary>
        /// Shared between calls: Validate reloads it on every add or update, and the null checks in
        /// AddAsync/UpdateAsync and PostJournalAsync read it afterwards, so Validate has to run
        /// before any posting in the same call.
        /// </summary>
        private Preference? preference;

        // ==================== Reads ====================

        private const string MasterSelect = @"
SELECT m.*, v.`ClientName` AS VendorName, v.`ClientCode` AS VendorCode, v.`Email` AS VendorEmail,
       b.`Name` AS BranchName, pm.`ModeName` AS PayModeName, a.`AccName` AS PaidFromAccName, cur.`Code` AS CurrencyCode,
       bca.`AccName` AS BankChargesAccName, woa.`AccName` AS WriteOffAccName
FROM `TblVendorPaymentMaster` m
INNER JOIN `TblClient` v ON m.`VendorId` = v.`Id`
INNER JOIN `TblBranch` b ON m.`BranchId` = b.`Id`
INNER JOIN `TblPaymentMode` pm ON m.`PayModeId` = pm.`Id`
INNER JOIN `TblAccount` a ON m.`PaidFromAccId` = a.`Id`
INNER JOIN `TblCurrency` cur ON m.`CurrencyId` = cur.`Id`
LEFT JOIN `TblAccount` bca ON m.`BankChargesAccId` = bca.`Id`
LEFT JOIN `TblAccount` woa ON m.`WriteOffAccId` = woa.`Id`";

        public VendorPaymentRepository(ITenantContext tenantContext) : base(tenantContext) { }

        public async Task<IEnumerable<VendorPaymentMaster>> GetAllAsync()
        {
            // Newest voucher dates come first; there is no status filter, so cancelled payments
            // are listed too.
            SqlQuery = MasterSelect + " ORDER BY m.`VchDateTime` DESC;";
            return await GetDataListAsync<VendorPaymentMaster>(SqlQuery);
        }

        public async Task<IEnumerable<VendorPaymentMaster>> GetAllByClientAsync(int ClientId)
        {
            // Same joins and order as the full list, narrowed to one vendor; the parameter named
            // ClientId is bound to the VendorId column.
            SqlQuery = MasterSelect + " WHERE m.`VendorId` = @ClientId ORDER BY m.`VchDateTime` DESC;";
            return await GetDataListAsync<VendorPaymentMaster>(SqlQuery, new { ClientId });
        }

        public async Task<VendorPaymentMaster?> GetByIdAsync(int id)
        {
            SqlQuery = MasterSelect + " WHERE m.`Id` = @Id;";
            // The inner joins mean a payment whose vendor, branch, mode, paid-from account or
            // currency row is missing comes back as null here, just as an unknown Id does.
            VendorPaymentMaster? master = await GetDataSingleAsync<VendorPaymentMaster>(SqlQuery, new { Id = id });
            if (master == null)
                return null;

            // Each detail row points at either a bill or an opening balance, so both are
            // left-joined and COALESCE takes whichever matched; DueDate exists only for bills, and
            // BillAmount falls back to 0 when neither row is found.
            SqlQuery = @"
SELECT d.*,
       COALESCE(b.`FullVchNo`, ob.`FullVchNo`) AS BillFullVchNo,
       COALESCE(b.`VchDateTime`, ob.`VchDateTime`) AS BillDate,
       b.`DueDate`,
       COALESCE(b.`TotalAmountWithTax`, ob.`Amount`, 0) AS BillAmount
FROM `TblVendorPaymentDetail` d
LEFT JOIN `TblBillMaster` b ON d.`BillId` = b.`Id`
LEFT JOIN `TblVendorOpeningBalance` ob ON d.`OpeningBalanceId` = ob.`Id`
WHERE d.`PaymentId` = @Id;";

            // Allocations are loaded only on this single-payment read; the list reads do not fill
            // them.
            master.Allocations = (await GetDataListAsync<VendorPaymentDetail>(SqlQuery, new { Id = id })).ToList();
            return master;
        }

        /// <summary>
        /// Open bills of a vendor, oldest first, with what is still owed.
        /// <param name="excludePaymentId">The payment being edited — its own allocations are added
        /// back, otherwise re-opening a paid payment would show those bills as already settled and
        /// the write-back of the new allocations would trip the paid-bill guard.</param>
        /// </summary>
        public async Task<IEnumerable<BillDueDto>> GetUnpaidBillsAsync(int vendorId, int excludePaymentId = 0)
        {
            // DueAmount is the document total less two things. The first is allocations from
            // payments that are not cancelled, other than @ExcludeId; the join condition on pm
            // leaves pm.Id null for cancelled ones, so the CASE counts 0. The second is PDC
            // payment lines in status 1 or 2. Example: a 1000 bill with 300 from payment 7 and 200
            // from payment 9, called with excludePaymentId 9, shows 700 due. A Paid document still
            // appears when the excluded payment allocated it, and both halves are sorted together
            // by date.
            SqlQuery = @"
SELECT
    b.`Id`, 'Bill' AS SourceType, b.`FullVchNo`, b.`VchDateTime`, b.`DueDate`, b.`CurrencyId`, b.`TotalAmountWithTax` AS BillAmount,
    b.`TotalAmountWithTax`
        - COALESCE(SUM(CASE WHEN pm.`Id` IS NOT NULL AND d.`PaymentId` <> @ExcludeId THEN d.`PayAmount` ELSE 0 END), 0)
        - COALESCE((SELECT SUM(pd.PayAmount) FROM TblPDCPaymentDetail pd
                    INNER JOIN TblPDCPayment p ON pd.PDCPaymentId = p.Id
                    WHERE pd.BillId = b.Id AND p.Status IN (1,2)), 0) AS DueAmount
FROM `TblBillMaster` b
LEFT JOIN `TblVendorPaymentDetail` d ON b.`Id` = d.`BillId`
LEFT JOIN `TblVendorPaymentMaster` pm ON d.`PaymentId` = pm.`Id` AND pm.`Status` <> @Cancelled
WHERE b.`VendorId` = @VendorId
  AND b.`Status` = @Open
  AND (b.`PaymentStatus` <> @Paid
       OR EXISTS (SELECT 1 FROM `TblVendorPaymentDetail` x WHERE x.`PaymentId` = @ExcludeId AND x.`BillId` = b.`Id`))
GROUP BY b.`Id`, b.`FullVchNo`, b.`VchDateTime`, b.`DueDate`, b.`CurrencyId`, b.`TotalAmountWithTax`
HAVING DueAmount >= 0.005 -- a remainder under half a cent (totals carry 4 decimals) is not due

UNION ALL

SELECT
    ob.`Id`, 'OpeningBalance' AS SourceType, ob.`FullVchNo`, ob.`VchDateTime`, NULL AS DueDate, ob.`CurrencyId`, ob.`Amount` AS BillAmount,
    ob.`Amount`
        - COALESCE(SUM(CASE WHEN pm.`Id` IS NOT NULL AND d.`PaymentId` <> @ExcludeId THEN d.`PayAmount` ELSE 0 END), 0)
        - COALESCE((SELECT SUM(pd.PayAmount) FROM TblPDCPaymentDetail pd
                    INNER JOIN TblPDCPayment p ON pd.PDCPaymentId = p.Id
                    WHERE pd.OpeningBalanceId = ob.Id AND p.Status IN (1,2)), 0) AS DueAmount
FROM `TblVendorOpeningBalance` ob
LEFT JOIN `TblVendorPaymentDetail` d ON ob.`Id` = d.`OpeningBalanceId`
LEFT JOIN `TblVendorPaymentMaster` pm ON d.`PaymentId` = pm.`Id` AND pm.`Status` <> @Cancelled
WHERE ob.`VendorId` = @VendorId
  AND ob.`Status` = 1
  AND (ob.`PaymentStatus` <> @Paid
       OR EXISTS (SELECT 1 FROM `TblVendorPaymentDetail` x WHERE x.`PaymentId` = @ExcludeId AND x.`OpeningBalanceId` = ob.`Id`))
GROUP BY ob.`Id`, ob.`FullVchNo`, ob.`VchDateTime`, ob.`CurrencyId`, ob.`Amount`
HAVING DueAmount >= 0.005 -- a remainder under half a cent (totals carry 4 decimals) is not due

ORDER BY VchDateTime ASC;";

            // Statuses go in as ints to match the integer status columns; the opening-balance half
            // tests the literal status 1 instead of a parameter.
            return await GetDataListAsync<BillDueDto>(SqlQuery, new
            {
                VendorId = vendorId,
                ExcludeId = excludePaymentId,
                Paid = (int)PaymentStatus.Paid,
                Open = (int)BillStatus.Open,
                Cancelled = (int)VendorPaymentStatus.Cancelled
            });
        }

        /// <summary>
        /// Unused vendor credits — advances/over-payments and returns — that the payment entry
        /// can offer for application against a bill.
        /// </summary>
        public async Task<IEnumerable<VendorOpenCreditDto>> GetOpenCreditsAsync(int vendorId, bool openOnly = true)
        {
            // The two LEFT JOINs are gated on SourceType, so a credit matches at most its own kind
            // of source and COALESCE picks that document's number and date. Credits with
            // SourceTrId 0 or less are left out; with openOnly false, fully used credits are
            // returned too, oldest Id first.
            SqlQuery = @"
SELECT cr.`Id`, cr.`SourceType`, cr.`SourceTrId`, cr.`Amount`, cr.`RemainingAmount`, cr.`CreatedAt`,
       COALESCE(vp.`FullVchNo`, vc.`FullVchNo`) AS SourceFullVchNo,
       COALESCE(vp.`VchDateTime`, vc.`VchDateTime`) AS SourceDate
FROM `TblVendorCredit` cr
LEFT JOIN `TblVendorPaymentMaster` vp ON cr.`SourceType` = @OverPayment AND vp.`Id` = cr.`SourceTrId`
LEFT JOIN `TblVendorCreditMaster` vc ON cr.`SourceType` = @VendorCredit AND vc.`Id` = cr.`SourceTrId`
WHERE cr.`VendorId` = @VendorId AND cr.`SourceTrId` > 0 AND (@OpenOnly = 0 OR cr.`RemainingAmount` > 0)
ORDER BY cr.`Id` ASC;";

            return await GetDataListAsync<VendorOpenCreditDto>(SqlQuery, new
            {
                VendorId = vendorId,
                OpenOnly = openOnly ? 1 : 0,
                OverPayment = (int)VendorCreditSourceType.OverPayment,
                VendorCredit = (int)VendorCreditSourceType.VendorCredit
            });
        }

        // ==================== Write ====================

        public async Task<bool> AddAsync(VendorPaymentMaster model)
        {
            // The rights check runs before validation and outside the transaction, so its
            // UnauthorizedAccessException reaches the caller unwrapped.
            if (!await IsUserAuthorizeAsync(model.UserIdAdd, AppActivity.VendorPayment, RightType.Write))
                throw new UnauthorizedAccessException("Not authorised to create bill payments");

            // Validate normalises the model, forces it to Finalized and loads the preference field
            // that the journal posting reads later.
            await Validate(model);
            if (preference == null)
                throw new Exception("Failed to fetch preference");

            using IDbConnection cn = DapperConnection();
            // Every write below shares the one transaction begun on this connection, so it must be
            // open first.
            if (cn.State == ConnectionState.Closed)
                cn.Open();
            using IDbTransaction transaction = cn.BeginTransaction();
            {
                try
                {
                    // The voucher number is drawn on the same connection and transaction as the
                    // insert and set on the model before the master row is written.
                    var (vchNo, fullVchNo) = await AssignVoucherNoAsync(cn, transaction, (int)VoucherType.VendorPayment, "TblVendorPaymentMaster", "VchNo");
                    model.VchTypeId = (int)VoucherType.VendorPayment;
                    model.VchNo = vchNo;
                    model.FullVchNo = fullVchNo;

                    // Must run before the INSERT: it sets AmountAdjusted, WriteOffAmount and
                    // ExcessAmount on the model, which the master row stores, and it locks and
                    // checks every referenced bill or opening balance.
                    var (sources, baseCreditApplied) = await PrepareAllocationsAsync(cn, transaction, model);

                    SqlQuery = @"
INSERT INTO `TblVendorPaymentMaster`
(`VchTypeId`, `VchNo`, `FullVchNo`, `VchDateTime`, `BranchId`, `VendorId`, `PayModeId`, `PaidFromAccId`,
 `CurrencyId`, `ExchangeRate`, `AmountPaid`, `CreditApplied`, `AmountAdjusted`, `ExcessAmount`, `Status`, `Note`,
 `RefNo`, `RefDate`, `PayeeBank`, `BankCharges`, `BankChargesAccId`, `WriteOffAmount`, `WriteOffAccId`, `UserIdAdd`)
VALUES
(@VchTypeId, @VchNo, @FullVchNo, @VchDateTime, @BranchId, @VendorId, @PayModeId, @PaidFromAccId,
 @CurrencyId, @ExchangeRate, @AmountPaid, @CreditApplied, @AmountAdjusted, @ExcessAmount, @Status, @Note,
 @RefNo, @RefDate, @PayeeBank, @BankCharges, @BankChargesAccId, @WriteOffAmount, @WriteOffAccId, @UserIdAdd);
SELECT LAST_INSERT_ID();";
                    // LAST_INSERT_ID is read in the same batch on the same connection, giving this
                    // row's Id; Status is sent as its int value.
                    int newId = await cn.ExecuteScalarAsync<int>(SqlQuery, new
                    {
                        model.VchTypeId, model.VchNo, model.FullVchNo, model.VchDateTime, model.BranchId, model.VendorId, model.PayModeId, model.PaidFromAccId,
                        model.CurrencyId, model.ExchangeRate, model.AmountPaid, model.CreditApplied, model.AmountAdjusted, model.ExcessAmount, Status = (int)model.Status, model.Note,
                        model.RefNo, model.RefDate, model.PayeeBank, model.BankCharges, model.BankChargesAccId, model.WriteOffAmount, model.WriteOffAccId, model.UserIdAdd
                    }, transaction);
                    // The Id has to be on the model before the steps below, because allocation
                    // rows, the excess credit, credit usage and journal lines all carry it as
                    // their reference.
                    model.Id = newId;

                    // A recreated payment (where the user chose to re-add over lost work) can land on an
                    // Id whose journals, audit trail and vendor credits are still around. Clear that
                    // residue before posting afresh, or the accounts take the new entries in duplicate.
                    await CreditLeftoverGuard.ClearForNewVendorDocumentAsync(cn, transaction, newId, VendorCreditSourceType.OverPayment, VendorCreditUsageType.BillAdjustment);

                    // isEdit false only changes the action text written to each document's
                    // activity log.
                    await PostPaymentAsync(cn, transaction, model, sources, baseCreditApplied, model.UserIdAdd, isEdit: false);

                    await ActivityLogHelper.LogAsync(cn, transaction, "VendorPayment", newId, "Created",
                        $"Payment {model.FullVchNo} recorded for {model.AmountPaid:N2}.", model.UserIdAdd);

                    // Commit comes after the activity log, so the log entry is kept or discarded
                    // together with the payment.
                    transaction.Commit();
                    return newId > 0;
                }
                catch (Exception ex)
                {
                    // Any failure inside the transaction rolls back every write; the rethrown
                    // exception is a plain Exception with the same message and the original as
                    // InnerException, so a validation InvalidOperationException reaches callers
                    // only through InnerException.
                    transaction.Rollback();
                    throw new Exception(ex.Message, ex);
                }
            }
        }

        public async Task<bool> UpdateAsync(VendorPaymentMaster model)
        {
            // A null UserIdModify must not erase the recorded editor just because a handler overlooked it.
            int userId = model.UserIdModify ?? model.UserIdAdd;
            // Authorisation is checked for the editing user, or for the creator when no editor was
            // supplied.
            if (!await IsUserAuthorizeAsync(userId, AppActivity.VendorPayment, RightType.Modify))
                throw new UnauthorizedAccessException("Not authorised to modify bill payments");

            await Validate(model);
            if (preference == null)
                throw new Exception("Failed to fetch preference");

            using IDbConnection cn = DapperConnection();
            if (cn.State == ConnectionState.Closed)
                cn.Open();
            using IDbTransaction transaction = cn.BeginTransaction();
            {
                try
                {
                    // Read before any change so the log at the end can tell whether a stored draft
                    // is being finalised.
                    bool wasDraft = await ActivityLogHelper.IsStoredDraftAsync(cn, transaction, "TblVendorPaymentMaster", model.Id);

                    SqlQuery = "SELECT * FROM `TblVendorPaymentMaster` WHERE `Id` = @Id FOR UPDATE;";
                    // FOR UPDATE locks the stored row for the rest of the transaction, so a
                    // concurrent edit or cancel of the same payment waits until this one commits
                    // or rolls back.
                    VendorPaymentMaster? existing = await cn.QuerySingleOrDefaultAsync<VendorPaymentMaster>(SqlQuery, new { model.Id }, transaction);
                    if (existing == null)
                        throw new InvalidOperationException("Payment not found.");
                    if (existing.Status == VendorPaymentStatus.Cancelled)
                        throw new InvalidOperationException("A cancelled payment cannot be modified.");
                    // Every bill, credit and journal line this payment touched carries the
                    // original VendorId, so the vendor stays fixed once saved.
                    if (existing.VendorId != model.VendorId)
                        throw new InvalidOperationException("The vendor of a payment cannot be changed. Cancel it and record a new payment.");

                    // Runs before anything is undone: deleting the excess credit later is only
                    // harmless once this has confirmed none of it was used.
                    await EnsureChangeAllowedAsync(cn, transaction, existing, "modified");

                    // A payment that has already posted a journal cannot be turned into one that
                    // only moves vendor credit.
                    SqlQuery = "SELECT COUNT(*) FROM `TblJournalEntry` WHERE `RefType` = 'VendorPayment' AND `RefTrId` = @Id;";
                    // Existing journal lines mean the payment already moved money. Example: a
                    // payment of 500 edited to AmountPaid 0 with no write-off is refused, while 0
                    // paid with a 20 write-off is allowed.
                    if (await cn.ExecuteScalarAsync<int>(SqlQuery, new { model.Id }, transaction) > 0)
                    {
                        if (model.AmountPaid == 0 && model.Allocations.Sum(a => a.WriteOffAmount) == 0)
                            throw new InvalidOperationException(
                                "A payment with a paid amount cannot be changed to credit-only. Cancel it and record a new one.");
                    }

                    // Reverse the old effects, keeping the old rows so bills that lose their payment
                    // can have their status put back.
                    var oldAllocations = await UndoPaymentEffectsAsync(cn, transaction, existing.Id);

                    // Numbering and the creator come from the stored row, so values the client
                    // sent for these fields are ignored.
                    model.VchTypeId = existing.VchTypeId;
                    model.VchNo = existing.VchNo;
                    model.FullVchNo = existing.FullVchNo;
                    model.UserIdAdd = existing.UserIdAdd;
                    model.UserIdModify = userId;

                    // Work out what the payment will be once the old allocations are gone.
                    var (sources, baseCreditApplied) = await PrepareAllocationsAsync(cn, transaction, model);

                    // Because the old allocation rows are already deleted and the credit they used
                    // restored, the due amounts and available credit checked in
                    // PrepareAllocationsAsync no longer count this payment's earlier state, and
                    // the same 300 can be allocated again to the same bill.
                    SqlQuery = @"
UPDATE `TblVendorPaymentMaster` SET
    `VchDateTime` = @VchDateTime, `BranchId` = @BranchId, `PayModeId` = @PayModeId, `PaidFromAccId` = @PaidFromAccId,
    `CurrencyId` = @CurrencyId, `ExchangeRate` = @ExchangeRate, `AmountPaid` = @AmountPaid,
    `CreditApplied` = @CreditApplied, `AmountAdjusted` = @AmountAdjusted, `ExcessAmount` = @ExcessAmount, `Note` = @Note,
    `RefNo` = @RefNo, `RefDate` = @RefDate, `PayeeBank` = @PayeeBank,
    `BankCharges` = @BankCharges, `BankChargesAccId` = @BankChargesAccId,
    `WriteOffAmount` = @WriteOffAmount, `WriteOffAccId` = @WriteOffAccId,
    `Status` = @Status, `UserIdModify` = @UserIdModify
WHERE `Id` = @Id;";
                    await cn.ExecuteAsync(SqlQuery, new
                    {
                        model.VchDateTime, model.BranchId, model.PayModeId, model.PaidFromAccId,
                        model.CurrencyId, model.ExchangeRate, model.AmountPaid, model.CreditApplied, model.AmountAdjusted, model.ExcessAmount, model.Note,
                        model.RefNo, model.RefDate, model.PayeeBank,
                        model.BankCharges, model.BankChargesAccId,
                        model.WriteOffAmount, model.WriteOffAccId,
                        Status = (int)model.Status, model.UserIdModify, model.Id
                    }, transaction);

                    // Writes fresh allocation rows, credit and journal lines for the same Id;
                    // documents still allocated get their status refreshed there.
                    await PostPaymentAsync(cn, transaction, model, sources, baseCreditApplied, userId, isEdit: true);

                    // Bills that no longer carry a payment need their status put back.
                    foreach (VendorPaymentDetail alloc in oldAllocations.Where(o =>
                                 !model.Allocations.Any(a => a.PayAmount > 0 && a.BillId == o.BillId && a.OpeningBalanceId == o.OpeningBalanceId)))
                    {
                        // This loop only reaches documents missing from the new allocations,
                        // matched on the BillId and OpeningBalanceId pair with a positive amount;
                        // each is recomputed now that no row of this payment points at it.
                        if (alloc.BillId != null)
                            await RecalculatePaymentStatusAsync(cn, transaction, (int)alloc.BillId, isBill: true);
                        else if (alloc.OpeningBalanceId != null)
                            await RecalculatePaymentStatusAsync(cn, transaction, (int)alloc.OpeningBalanceId, isBill: false);
                    }

                    // Validate sets every saved payment to Finalized, so an edited stored draft
                    // always takes the created-from-draft log instead of a plain modification
                    // entry.
                    if (wasDraft && model.Status != VendorPaymentStatus.Draft)
                    {
                        await ActivityLogHelper.LogCreatedFromDraftAsync(cn, transaction, "VendorPayment", model.Id,
                            "Payment " + model.FullVchNo, userId);
                    }
                    else
                    {
                        await ActivityLogHelper.LogAsync(cn, transaction, "VendorPayment", model.Id, "Modified",
                            $"Payment {model.FullVchNo} modified: paid {model.AmountPaid:N2}, applied {model.AmountAdjusted:N2}.", userId);
                    }

                    transaction.Commit();
                    return true;
                }
                catch (Exception ex)
                {
                    transaction.Rollback();
                    throw new Exception(ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// Cancels the payment: reverses the journal, restores the bills to open, resets any
        /// credit this payment used, and removes any credit it created — or refuses if
        /// that credit has already been used.
        /// </summary>
        public async Task<bool> CancelAsync(int id, string reason, int userId)
        {
            // Rights are checked before the reason and before any database work.
            await EnsureCancelRightAsync(userId, AppActivity.VendorPayment, "bill payments");

            if (string.IsNullOrWhiteSpace(reason))
                throw new InvalidOperationException("A cancellation reason is required.");

            // The reason is trimmed and then cut to its first 500 characters rather than rejected;
            // a reason of only spaces was already refused above.
            reason = reason.Trim();
            if (reason.Length > 500)
                reason = reason[..500];

            using IDbConnection cn = DapperConnection();
            if (cn.State == ConnectionState.Closed)
                cn.Open();
            using IDbTransaction transaction = cn.BeginTransaction();
            {
                try
                {
                    // Locks the row as UpdateAsync does, so two cancels of the same payment cannot
                    // both pass the already-cancelled check.
                    SqlQuery = "SELECT * FROM `TblVendorPaymentMaster` WHERE `Id` = @Id FOR UPDATE;";
                    VendorPaymentMaster? existing = await cn.QuerySingleOrDefaultAsync<VendorPaymentMaster>(SqlQuery, new { Id = id }, transaction);
                    if (existing == null)
                        throw new InvalidOperationException("Payment not found.");
                    if (existing.Status == VendorPaymentStatus.Cancelled)
                        throw new InvalidOperationException("Payment is already cancelled.");

                    // Shares the guard with editing: a reconciled journal line or used excess
                    // credit stops the cancel before anything is reversed.
                    await EnsureChangeAllowedAsync(cn, transaction, existing, "cancelled");

                    // The reversal is dated today, not on the payment's own date.
                    await CancelJournalAsync(cn, transaction, "VendorPayment", id, DateTime.Today,
                        "Reversal of " + existing.FullVchNo + " - Cancelled");

                    // Returns applied credit to its source credits and deletes the over-payment
                    // credit; unlike editing, the allocation rows are kept as the record of what
                    // the payment settled.
                    await RestoreCreditEffectsAsync(cn, transaction, id);

                    SqlQuery = "UPDATE `TblVendorPaymentMaster` SET `Status` = @Status, `CancelReason` = @Reason, `UserIdModify` = @UserId WHERE `Id` = @Id;";
                    // Written before the loop below so that, within this transaction, the
                    // recalculation sees the payment as cancelled and no longer counts its
                    // allocations.
                    int rows = await cn.ExecuteAsync(SqlQuery, new { Status = (int)VendorPaymentStatus.Cancelled, Reason = reason, UserId = userId, Id = id }, transaction);

                    // Reopen the bills this payment had settled.
                    SqlQuery = "SELECT `BillId`, `OpeningBalanceId` FROM `TblVendorPaymentDetail` WHERE `PaymentId` = @Id;";
                    // Allocations are read back from the database, since only the payment Id is in
                    // hand; each settled document is recomputed and gets its own log entry.
                    foreach (var alloc in (await cn.QueryAsync<(int? BillId, int? OpeningBalanceId)>(SqlQuery, new { Id = id }, transaction)).ToList())
                    {
                        if (alloc.BillId != null)
                        {
                            await RecalculatePaymentStatusAsync(cn, transaction, (int)alloc.BillId, isBill: true);
                            await ActivityLogHelper.LogAsync(cn, transaction, "Bill", (int)alloc.BillId, "PaymentCancelled",
                                "Payment " + existing.FullVchNo + " cancelled.", userId);
                        }
                        else if (alloc.OpeningBalanceId != null)
                        {
                            await RecalculatePaymentStatusAsync(cn, transaction, (int)alloc.OpeningBalanceId, isBill: false);
                            await ActivityLogHelper.LogAsync(cn, transaction, "VendorOpeningBalance", (int)alloc.OpeningBalanceId, "PaymentCancelled",
                                "Payment " + existing.FullVchNo + " cancelled.", userId);
                        }
                    }

                    await ActivityLogHelper.LogAsync(cn, transaction, "VendorPayment", id, "Cancelled",
                        "Cancelled. Reason: " + reason, userId);

                    transaction.Commit();
                    // True only when the status update touched a row.
                    return rows > 0;
                }
                catch (Exception ex)
                {
                    transaction.Rollback();
                    throw new Exception(ex.Message, ex);
                }
            }
        }

        // ==================== Posting ====================

        /// <summary>
        /// Validates the allocations against the bills they point at, converts the applied credit
        /// at the payment's rate, and derives the amount left over as a credit.
        /// </summary>
        private async Task<(Dictionary<VendorPaymentDetail, AllocationSource> Sources, decimal BaseCreditApplied)> PrepareAllocationsAsync(
            IDbConnection cn, IDbTransaction transaction, VendorPaymentMaster model)
        {
            // Rows with a zero amount are dropped here, so they are neither checked against a
            // document nor written as allocation rows, and they add nothing to the totals set on
            // the model.
            var allocations = model.Allocations.Where(a => a.PayAmount > 0).ToList();
            model.AmountAdjusted = allocations.Sum(a => a.PayAmount);
            // WriteOffAmount is the part of the allocated amount funded by neither cash nor
            // credit; Validate keeps each row's write-off at or below its PayAmount.
            model.WriteOffAmount = allocations.Sum(a => a.WriteOffAmount);

            var sources = new Dictionary<VendorPaymentDetail, AllocationSource>();
            foreach (VendorPaymentDetail alloc in allocations)
            {
                // Each source row is locked and its due amount computed from stored payments, so
                // on an edit the caller must already have deleted this payment's old rows.
                AllocationSource? source = await LoadAllocationSourceAsync(cn, transaction, alloc);
                if (source == null)
                    throw new InvalidOperationException("One of the selected bills no longer exists.");

                // Checks run in a fixed order (ownership, open status, currency, then amount), so
                // the first failing rule decides the message.
                if (source.VendorId != model.VendorId)
                    throw new InvalidOperationException($"{source.FullVchNo} does not belong to the selected vendor.");
                if (!source.IsOpen)
                    throw new InvalidOperationException($"{source.FullVchNo} is not open for payment.");
                if (source.CurrencyId != model.CurrencyId)
                    throw new InvalidOperationException($"{source.FullVchNo} is in a different currency from this payment.");

                // A small tolerance for rounding; anything beyond that is a genuine over-allocation.
                decimal tolerance = 0.005m; // penny rounding within normal currency precision
                // Example: with 100.0000 due, 100.004 passes and 100.006 is rejected.
                if (alloc.PayAmount > source.DueAmount + tolerance)
                    throw new InvalidOperationException(
                        $"Amount {alloc.PayAmount:N2} for {source.FullVchNo} exceeds its due amount {source.DueAmount:N2}.");

                // Pairs each allocation with its source so posting can use the document's exchange
                // rate without reading it again.
                sources[alloc] = source;
            }

            // Credit applied comes off the bill total, so it cannot also exceed what is being paid.
            decimal amountToFund = model.AmountAdjusted - model.WriteOffAmount;

            // Verify the vendor actually holds this much credit right now — otherwise the usage
            // inserted at the end would be a debit against a balance that does not exist (a phantom).
            decimal baseCreditApplied = Math.Round(model.CreditApplied * model.ExchangeRate, 4);
            // Credit checks run only when credit is applied. Example: CreditApplied 50 at rate 1.2
            // is 60.0000 in base and is compared with the vendor's available credit, while the 50
            // itself must not exceed amountToFund, the allocated total less write-offs.
            if (model.CreditApplied > 0)
            {
                decimal available = await GetAvailableVendorCreditAsync(cn, transaction, model.VendorId);
                if (baseCreditApplied > available)
                    throw new InvalidOperationException(
                        $"Cannot apply {model.CreditApplied:N2} credit — only {available:N2} is available for this vendor.");
                if (model.CreditApplied > amountToFund)
                    throw new InvalidOperationException(
                        "Credit applied cannot exceed the amount being paid across the selected bills.");
            }

            // Example: bills allocated 650 with 50 written off give amountToFund 600; paying 700
            // with 100 credit leaves ExcessAmount 200, which posting turns into a new vendor
            // credit, while paying 400 with 100 credit gives -100 and is refused.
            model.ExcessAmount = model.AmountPaid + model.CreditApplied - amountToFund;
            if (model.ExcessAmount < 0)
                throw new InvalidOperationException("Allocated amount cannot exceed the amount paid plus credit applied plus write-off.");

            return (sources, baseCreditApplied);
        }

        /// <summary>
        /// Posts every consequence of <paramref name="model"/>: the allocations, the settled
        /// bills, the credit applied, the new credit, and the journal.
        /// </summary>
        private async Task PostPaymentAsync(IDbConnection cn, IDbTransaction transaction, VendorPaymentMaster model,
            Dictionary<VendorPaymentDetail, AllocationSource> sources, decimal baseCreditApplied, int userId, bool isEdit)
        {
            // Accumulates the exchange difference over all allocations; it is posted once, in the
            // journal.
            decimal totalGainLoss = 0;
            string action = isEdit ? "PaymentModified" : "PaymentMade";
            foreach (var (alloc, source) in sources)
            {
                // The caller's detail objects get the payment Id here, after the master row
                // exists.
                alloc.PaymentId = model.Id;
                SqlQuery = @"
INSERT INTO `TblVendorPaymentDetail` (`PaymentId`, `BillId`, `OpeningBalanceId`, `PayAmount`, `WriteOffAmount`)
VALUES (@PaymentId, @BillId, @OpeningBalanceId, @PayAmount, @WriteOffAmount);";
                // The allocation row is inserted before the status refresh below, so the refresh
                // counts it.
                await cn.ExecuteAsync(SqlQuery, new { alloc.PaymentId, alloc.BillId, alloc.OpeningBalanceId, alloc.PayAmount, alloc.WriteOffAmount }, transaction);

                // The difference between settling the liability at the bill's rate and valuing the
                // same amount at the payment's rate; posted as realised exchange gain/loss.
                decimal atCarryingRate = Math.Round(alloc.PayAmount * source.ExchangeRate, 4);
                decimal atPaymentRate = Math.Round(alloc.PayAmount * model.ExchangeRate, 4);
                // Example: 100 settled on a bill booked at 1.10 and paid at 1.05 gives 110.0000 −
                // 105.0000 = 5, a gain; a payment rate of 1.15 would give −5, a loss.
                totalGainLoss += atCarryingRate - atPaymentRate;

                string writeOffText = alloc.WriteOffAmount > 0 ? $" (incl. {alloc.WriteOffAmount:N2} written off)" : "";
                // Validate guarantees exactly one of BillId and OpeningBalanceId is set, so one
                // branch always runs.
                if (alloc.BillId != null)
                {
                    await RecalculatePaymentStatusAsync(cn, transaction, (int)alloc.BillId, isBill: true);
                    await ActivityLogHelper.LogAsync(cn, transaction, "Bill", (int)alloc.BillId, action,
                        $"{alloc.PayAmount:N2} settled via {model.FullVchNo}{writeOffText}.", userId);
                }
                else if (alloc.OpeningBalanceId != null)
                {
                    await RecalculatePaymentStatusAsync(cn, transaction, (int)alloc.OpeningBalanceId, isBill: false);
                    await ActivityLogHelper.LogAsync(cn, transaction, "VendorOpeningBalance", (int)alloc.OpeningBalanceId, action,
                        $"{alloc.PayAmount:N2} settled via {model.FullVchNo}{writeOffText}.", userId);
                }
            }

            // Uses the base amount already converted and checked in PrepareAllocationsAsync; the
            // BillAdjustment type and payment Id passed here are the keys
            // RestoreCreditEffectsAsync uses to find this payment's usage rows.
            if (model.CreditApplied > 0)
                await ConsumeVendorCreditAsync(cn, transaction, model.VendorId, baseCreditApplied, VendorCreditUsageType.BillAdjustment, model.Id, userId);

            // Paying more than the bill asked for leaves a credit behind for the next bill.
            if (model.ExcessAmount > 0)
            {
                // Credits are stored in base currency: an excess of 200 at rate 1.2 becomes a
                // credit of 240.0000, with RemainingAmount starting equal to Amount.
                decimal excessBase = Math.Round(model.ExcessAmount * model.ExchangeRate, 4);
                SqlQuery = @"
INSERT INTO `TblVendorCredit` (`VendorId`, `SourceType`, `SourceTrId`, `Amount`, `RemainingAmount`)
VALUES (@VendorId, @SourceType, @SourceTrId, @Amount, @Amount);";
                await cn.ExecuteAsync(SqlQuery, new
                {
                    VendorId = model.VendorId,
                    SourceType = (int)VendorCreditSourceType.OverPayment,
                    SourceTrId = model.Id,
                    Amount = excessBase
                }, transaction);
            }

            // The journal comes last so it uses the totals and Id already settled on the model.
            await PostJournalAsync(cn, transaction, model, totalGainLoss);
        }

        /// <summary>
        /// Dr Accounts Payable / Cr bank (+ bank charges) for the whole payment, plus the write-off
        /// and the realised exchange difference when the bill and the payment carry different rates.
        /// </summary>
        private async Task PostJournalAsync(IDbConnection cn, IDbTransaction transaction, VendorPaymentMaster model, decimal totalGainLoss)
        {
            // An unset payable account stops posting, and the thrown exception rolls back the
            // caller's transaction.
            int apId = preference?.AccIdPayable ?? throw new InvalidOperationException("Default Accounts Payable account is not configured in Preferences.");

            // Journal lines are posted in the base currency.
            decimal principalBase = Math.Round(model.AmountPaid * model.ExchangeRate, 4);
            // Example: AmountPaid 1000, BankCharges 10 and a write-off of 20 at rate 1.2 give
            // 1200, 12 and 24; the lines are Dr AP 1224, Cr bank 1212, Dr charges 12 and Cr
            // write-off 24, so debits and credits both total 1236.
            decimal bankChargesBase = Math.Round(model.BankCharges * model.ExchangeRate, 4);
            decimal writeOffBase = Math.Round(model.WriteOffAmount * model.ExchangeRate, 4);

            var entries = new List<JournalEntry>
            {
                // Dr Accounts Payable
                JE(apId, principalBase + writeOffBase, 0, "Payment made " + model.FullVchNo + " - AP", model),
                // Cr bank — the amount paid plus the bank charges.
                JE(model.PaidFromAccId, 0, principalBase + bankChargesBase, "Payment made " + model.FullVchNo, model)
            };

            // Validate requires a bank charges account whenever BankCharges is above zero, which
            // the null-forgiving cast relies on.
            if (bankChargesBase > 0)
            {
                // Dr Bank Charges
                entries.Add(JE((int)model.BankChargesAccId!, bankChargesBase, 0, "Bank charges - " + model.FullVchNo, model));
            }

            // Validate fills WriteOffAccId whenever any write-off exists, defaulting to the
            // Discount Received account.
            if (writeOffBase > 0)
            {
                // Cr Discount Received (or Write-off account)
                entries.Add(JE((int)model.WriteOffAccId!, 0, writeOffBase, "Write-off / discount received - " + model.FullVchNo, model));
            }

            // Dr/Cr AP against the realised exchange gain/loss account in base currency.
            if (Math.Abs(totalGainLoss) > 0.001m)
            {
                // Differences of 0.001 or less in base currency are not posted, and the gain/loss
                // account is only required when a larger difference occurs.
                int fxGainLossAccId = preference?.AccIdRealizedExchangeGainLoss
                    ?? throw new InvalidOperationException("A currency rate difference was detected but the Realized Exchange Gain/Loss account is not configured in Preferences.");

                // Each side adds an equal debit and credit, so the journal stays balanced either
                // way.
                if (totalGainLoss > 0)
                {
                    // We owed the bill a little more in base currency than the payment settled — treat as a gain.
                    entries.Add(JE(apId, totalGainLoss, 0, "Realized exchange gain - " + model.FullVchNo, model));
                    entries.Add(JE(fxGainLossAccId, 0, totalGainLoss, "Realized exchange gain - " + model.FullVchNo, model));
                }
                else
                {
                    // A negative total means the payment cost more in base currency than the bill
                    // carried: debit the gain/loss account and credit AP by the absolute amount.
                    decimal loss = Math.Abs(totalGainLoss);
                    entries.Add(JE(fxGainLossAccId, loss, 0, "Realized exchange loss - " + model.FullVchNo, model));
                    entries.Add(JE(apId, 0, loss, "Realized exchange loss - " + model.FullVchNo, model));
                }
            }

            await PostJournalEntriesAsync(cn, transaction, entries, false);
        }

        /// <summary>
        /// Every line carries RefType VendorPayment and the payment Id; the journal checks in
        /// UpdateAsync and EnsureChangeAllowedAsync find this payment's lines by those two values.
        /// ClientId is set to the vendor.
        /// </summary>
        private static JournalEntry JE(int accId, decimal dr, decimal cr, string narration, VendorPaymentMaster model)
        {
            return new JournalEntry
            {
                TranDate = model.VchDateTime,
                AccId = accId,
                DrAmount = dr,
                CrAmount = cr,
                RefType = "VendorPayment",
                RefTrId = model.Id,
                Narration = narration,
                BranchId = model.BranchId,
                ClientId = model.VendorId
            };
        }

        // ==================== Guards ====================

        /// <summary>
        /// A payment can be edited or cancelled only while it is not part of a bank reconciliation
        /// and none of the excess credit it created has been used.
        /// </summary>
        private async Task EnsureChangeAllowedAsync(IDbConnection cn, IDbTransaction transaction, VendorPaymentMaster existing, string verb)
        {
            // A line tied to a reconciliation blocks the change whichever account it is on.
            SqlQuery = @"
SELECT COUNT(*) FROM `TblJournalEntry`
WHERE `RefType` = 'VendorPayment' AND `RefTrId` = @Id AND `ReconciliationId` IS NOT NULL;";
            if (await cn.ExecuteScalarAsync<int>(SqlQuery, new { existing.Id }, transaction) > 0)
                throw new InvalidOperationException($"This payment is part of a completed bank reconciliation and cannot be {verb}.");

            // Sums how much of this payment's over-payment credit has been consumed; FOR UPDATE
            // locks those credit rows so another transaction cannot change them before their
            // deletion later in this one.
            SqlQuery = @"
SELECT COALESCE(SUM(`Amount` - `RemainingAmount`), 0) FROM `TblVendorCredit`
WHERE `SourceType` = @SourceType AND `SourceTrId` = @Id FOR UPDATE;";
            decimal usedExcess = await cn.ExecuteScalarAsync<decimal>(SqlQuery, new { SourceType = (int)VendorCreditSourceType.OverPayment, existing.Id }, transaction);
            // Zero means no credit was created or none of it was used, so the change may go ahead.
            if (usedExcess <= 0)
                return;

            // Only say what was actually found.
            SqlQuery = @"
SELECT COALESCE(vp.`FullVchNo`, vr.`FullVchNo`) AS FullVchNo, SUM(u.`Amount`) AS Amount
FROM `TblVendorCreditUsage` u
INNER JOIN `TblVendorCredit` cr ON cr.`Id` = u.`CreditId`
LEFT JOIN `TblVendorPaymentMaster` vp ON u.`UsageType` = @BillAdjustment AND vp.`Id` = u.`TargetTrId`
LEFT JOIN `TblVendorCreditRefund` vr ON u.`UsageType` = @Refund AND vr.`Id` = u.`TargetTrId`
WHERE cr.`SourceType` = @SourceType AND cr.`SourceTrId` = @Id
GROUP BY u.`UsageType`, u.`TargetTrId`, vp.`FullVchNo`, vr.`FullVchNo`;";
            // Grouped by usage type and target, so each using document is listed once with its
            // total; a usage whose target matches neither a payment nor a refund comes back with a
            // null number.
            var uses = (await cn.QueryAsync<(string? FullVchNo, decimal Amount)>(SqlQuery, new
            {
                BillAdjustment = (int)VendorCreditUsageType.BillAdjustment,
                Refund = (int)VendorCreditUsageType.VendorRefund,
                SourceType = (int)VendorCreditSourceType.OverPayment,
                existing.Id
            }, transaction)).ToList();

            // Lists each using document with its amount; when the credit shows usage but no usage
            // row exists, the second text names the used amount instead.
            string detail = uses.Count > 0
                ? " Used by: " + string.Join(", ", uses.Select(u => $"{u.FullVchNo ?? "(unknown document)"} ({u.Amount:N2})")) + "."
                : $" No document is recorded as using {usedExcess:N2} of it, so the credit balance is out of step with its usage records.";
            throw new InvalidOperationException(
                $"The excess credit from this payment has already been used, so it cannot be {verb}.{detail} Cancel the documents that used it first.");
        }

        // ==================== Reversal ====================

        /// <summary>
        /// Removes the credit effects of a payment — restores the credit it applied, drops those
        /// usage rows and the excess credit it created — without touching the payment or its
        /// allocation rows.
        /// </summary>
        private async Task RestoreCreditEffectsAsync(IDbConnection cn, IDbTransaction transaction, int paymentId)
        {
            // Restore credit this payment used (applied against bills) before removing the usage rows.
            SqlQuery = "SELECT `CreditId`, `Amount` FROM `TblVendorCreditUsage` WHERE `UsageType` = @UsageType AND `TargetTrId` = @Id;";
            // Reads every BillAdjustment usage that targets this payment and adds each amount back
            // to its credit row; the rows are read in full before any update runs.
            foreach (var usage in (await cn.QueryAsync<(int CreditId, decimal Amount)>(SqlQuery, new { UsageType = (int)VendorCreditUsageType.BillAdjustment, Id = paymentId }, transaction)).ToList())
            {
                SqlQuery = "UPDATE `TblVendorCredit` SET `RemainingAmount` = `RemainingAmount` + @Amount WHERE `Id` = @CreditId;";
                await cn.ExecuteAsync(SqlQuery, new { usage.Amount, usage.CreditId }, transaction);
            }

            // Deleted only after the amounts were added back; deleting first would lose the
            // amounts to restore.
            SqlQuery = "DELETE FROM `TblVendorCreditUsage` WHERE `UsageType` = @UsageType AND `TargetTrId` = @Id;";
            await cn.ExecuteAsync(SqlQuery, new { UsageType = (int)VendorCreditUsageType.BillAdjustment, Id = paymentId }, transaction);

            // Removes the over-payment credit this payment created; both callers run
            // EnsureChangeAllowedAsync first, so none of it has been used.
            SqlQuery = "DELETE FROM `TblVendorCredit` WHERE `SourceType` = @SourceType AND `SourceTrId` = @Id;";
            await cn.ExecuteAsync(SqlQuery, new { SourceType = (int)VendorCreditSourceType.OverPayment, Id = paymentId }, transaction);
        }

        /// <summary>
        /// Restore applied credit, drop the excess credit and its usage, then clear the
        /// allocations — returning the allocations so the caller can put the bills back, which an
        /// edit must not do wholesale.
        /// </summary>
        private async Task<List<VendorPaymentDetail>> UndoPaymentEffectsAsync(IDbConnection cn, IDbTransaction transaction, int paymentId)
        {
            // Credit effects are undone first, then the allocation rows are read and deleted; the
            // payment master and its journal are not touched here.
            await RestoreCreditEffectsAsync(cn, transaction, paymentId);

            SqlQuery = "SELECT * FROM `TblVendorPaymentDetail` WHERE `PaymentId` = @Id;";
            // Read before the delete so UpdateAsync can later recompute the status of documents
            // dropped from the payment.
            var oldAllocations = (await cn.QueryAsync<VendorPaymentDetail>(SqlQuery, new { Id = paymentId }, transaction)).ToList();

            SqlQuery = "DELETE FROM `TblVendorPaymentDetail` WHERE `PaymentId` = @Id;";
            await cn.ExecuteAsync(SqlQuery, new { Id = paymentId }, transaction);

            return oldAllocations;
        }

        // ==================== Status ====================

        /// <summary>
        /// Recomputes a bill's or opening balance's <c>PaymentStatus</c> from the non-cancelled
        /// payments and the open PDC payments against it.
        /// </summary>
        private Task RecalculatePaymentStatusAsync(IDbConnection cn, IDbTransaction transaction, int id, bool isBill)
            => PaymentStatusHelper.RefreshVendorDocumentAsync(cn, transaction, id, isBill);

        // ==================== Loaders & validation ====================

        private class AllocationSource
        {
            public string FullVchNo { get; set; } = "";
            public int VendorId { get; set; }
            /// <summary>
            /// Used as the carrying rate when the realised exchange difference is worked out.
            /// </summary>
            public decimal ExchangeRate { get; set; } = 1;
            /// <summary>
            /// The raw stored status; bills and opening balances use different open codes, so
            /// IsOpen is derived from it in LoadAllocationSourceAsync.
            /// </summary>
            public int Status { get; set; }
            /// <summary>
            /// Not read from the database; set after loading.
            /// </summary>
            public bool IsOpen { get; set; }
            public int CurrencyId { get; set; }
            public decimal Total { get; set; }
            /// <summary>
            /// Total less non-cancelled payment allocations and PDC lines in status 1 or 2, worked
            /// out after the row is read.
            /// </summary>
            public decimal DueAmount { get; set; }
        }

        /// <summary>
        /// Reads the bill or opening balance behind an allocation, locking the row so the payment
        /// and the bill stay coherent while the payment is being saved.
        /// </summary>
        private async Task<AllocationSource?> LoadAllocationSourceAsync(IDbConnection cn, IDbTransaction transaction, VendorPaymentDetail alloc)
        {
            // A bill counts as open only with BillStatus.Open; opening balances use status 1, the
            // same literal GetUnpaidBillsAsync uses.
            int countsAs = (int)BillStatus.Open;
            // Validate has already ensured exactly one of the two Ids is set, so Id is whichever
            // document the row points at; the same object serves both queries below.
            object param = new { Id = alloc.BillId ?? alloc.OpeningBalanceId, Cancelled = (int)VendorPaymentStatus.Cancelled };

            bool isBill = alloc.BillId != null;
            // FOR UPDATE holds the document row until the payment commits, so another payment
            // cannot settle it in between.
            SqlQuery = isBill ? @"
SELECT b.`VendorId`, b.`FullVchNo`, b.`Status`, b.`CurrencyId`, b.`ExchangeRate`, b.`TotalAmountWithTax` AS Total
FROM `TblBillMaster` b WHERE b.`Id` = @Id FOR UPDATE;" : @"
SELECT ob.`VendorId`, ob.`FullVchNo`, ob.`Status`, ob.`CurrencyId`, ob.`ExchangeRate`, ob.`Amount` AS Total
FROM `TblVendorOpeningBalance` ob WHERE ob.`Id` = @Id FOR UPDATE;";
            var source = await cn.QuerySingleOrDefaultAsync<AllocationSource>(SqlQuery, param, transaction);
            // A missing row returns null, which the caller turns into the no-longer-exists error.
            if (source == null)
                return null;

            source.IsOpen = isBill ? source.Status == countsAs : source.Status == 1;

            // nameof yields exactly BillId or OpeningBalanceId, matching the column names in both
            // detail tables, so only these two fixed strings are placed into the SQL text.
            string column = isBill ? nameof(VendorPaymentDetail.BillId) : nameof(VendorPaymentDetail.OpeningBalanceId);
            SqlQuery = $@"
SELECT
  COALESCE((SELECT SUM(d.`PayAmount`) FROM `TblVendorPaymentDetail` d
            INNER JOIN `TblVendorPaymentMaster` pm ON d.`PaymentId` = pm.`Id` AND pm.`Status` <> @Cancelled
            WHERE d.`{column}` = @Id), 0)
+ COALESCE((SELECT SUM(pd.`PayAmount`) FROM `TblPDCPaymentDetail` pd
            INNER JOIN `TblPDCPayment` p ON pd.`PDCPaymentId` = p.`Id`
            WHERE pd.`{column}` = @Id AND p.`Status` IN (1,2)), 0);";
            // Example: a bill total of 1000 with 300 from a live payment, 200 from a cancelled one
            // and 100 on a PDC in status 1 leaves DueAmount 600. No payment is excluded here; on
            // an edit the old rows are already gone.
            source.DueAmount = source.Total - await cn.ExecuteScalarAsync<decimal>(SqlQuery, param, transaction);

            return source;
        }

        /// <summary>
        /// Rejects an ill-formed payment before it is saved or posted.
        /// </summary>
        private async Task Validate(VendorPaymentMaster model)
        {
            // Reloaded on every call, so a change to preferences is picked up by the next save.
            preference = await GetPreferencesAsync();
            if (preference == null)
                throw new Exception("Failed to fetch preference");

            // Blank is the same as unset.
            model.RefNo = string.IsNullOrWhiteSpace(model.RefNo) ? null : model.RefNo.Trim();
            model.PayeeBank = string.IsNullOrWhiteSpace(model.PayeeBank) ? null : model.PayeeBank.Trim();
            // Blank becomes null and lengths are checked after trimming, so surrounding spaces do
            // not count towards the limits.
            if (model.RefNo?.Length > 100)
                throw new InvalidOperationException("Reference No. cannot be longer than 100 characters.");
            if (model.PayeeBank?.Length > 150)
                throw new InvalidOperationException("Payee bank cannot be longer than 150 characters.");

            if (model.VendorId <= 0)
                throw new InvalidOperationException("Vendor is required.");
            if (model.BranchId <= 0)
                throw new InvalidOperationException("Branch is required.");
            if (model.CurrencyId <= 0)
                throw new InvalidOperationException("Currency is required.");
            // Every base-currency amount is this rate times a payment amount, so zero or below is
            // refused.
            if (model.ExchangeRate <= 0)
                throw new InvalidOperationException("Exchange rate must be greater than zero.");
            if (model.AmountPaid < 0)
                throw new InvalidOperationException("Amount paid cannot be negative.");
            if (model.CreditApplied < 0)
                throw new InvalidOperationException("Credit applied cannot be negative.");

            // The negative and write-off checks below look at every row, including zero-amount
            // ones; the target and duplicate checks look only at rows with an amount. Example: a
            // row with PayAmount 0 and write-off 5 is rejected.
            var allocations = model.Allocations.Where(a => a.PayAmount > 0).ToList();
            if (model.Allocations.Any(a => a.PayAmount < 0 || a.WriteOffAmount < 0))
                throw new InvalidOperationException("Amounts cannot be negative.");
            if (model.Allocations.Any(a => a.WriteOffAmount > a.PayAmount))
                throw new InvalidOperationException("Write-off on a bill cannot exceed the amount settled on it.");
            // The equality is true when both Ids are null or both are set, the two shapes refused
            // here.
            if (allocations.Any(a => (a.BillId == null) == (a.OpeningBalanceId == null)))
                throw new InvalidOperationException("Each allocation must point to exactly one bill or opening balance.");
            // Duplicates are detected on the BillId and OpeningBalanceId pair, so the same
            // document twice is refused.
            if (allocations.GroupBy(a => new { a.BillId, a.OpeningBalanceId }).Any(g => g.Count() > 1))
                throw new InvalidOperationException("The same bill is allocated more than once.");

            decimal totalWriteOff = allocations.Sum(a => a.WriteOffAmount);
            // Example: AmountPaid 0, no credit and a 10 write-off passes this check; all three at
            // zero fails.
            if (model.AmountPaid + model.CreditApplied + totalWriteOff <= 0)
                throw new InvalidOperationException("Amount paid must be greater than zero.");
            if (allocations.Count == 0)
                throw new InvalidOperationException("Allocate the payment to at least one bill.");

            if (model.BankCharges < 0)
                throw new InvalidOperationException("Bank charges cannot be negative.");
            if (model.BankCharges > 0 && model.AmountPaid == 0)
                throw new InvalidOperationException("Bank charges need an amount paid.");
            if (model.BankCharges > 0 && (model.BankChargesAccId ?? 0) <= 0)
                throw new InvalidOperationException("Select the bank charges account.");
            // The account is cleared when no charges apply, so the stored row names none.
            if (model.BankCharges == 0)
                model.BankChargesAccId = null;

            // With a write-off but no account chosen, the Discount Received account from
            // preferences is used; if that is missing too, an error is thrown.
            if (totalWriteOff > 0 && (model.WriteOffAccId ?? 0) <= 0)
                model.WriteOffAccId = preference.AccIdDiscountReceived ?? throw new InvalidOperationException("Select the write-off account (no Discount Received account is configured in Preferences).");
            if (totalWriteOff == 0)
                model.WriteOffAccId = null;

            // Credit-only payments: the paid-from account defaults to Accounts Payable and the
            // mode to the lowest payment mode Id, which is 0 when the table is empty and then
            // fails the check below.
            if (model.AmountPaid == 0)
            {
                if (model.PaidFromAccId <= 0)
                    model.PaidFromAccId = preference.AccIdPayable ?? throw new InvalidOperationException("Default Accounts Payable account is not configured in Preferences.");
                if (model.PayModeId <= 0)
                    model.PayModeId = await GetDataSingleAsync<int>("SELECT COALESCE(MIN(`Id`), 0) FROM `TblPaymentMode`;");
            }

            if (model.PaidFromAccId <= 0)
                throw new InvalidOperationException("Paid-from account is required.");
            if (model.PayModeId <= 0)
                throw new InvalidOperationException("Payment mode is required.");

            // Every saved payment is final.
            model.Status = VendorPaymentStatus.Finalized;
        }

        // ==================== Filtered Search ====================

        /// <inheritdoc />
        public async Task<IEnumerable<VendorPaymentMaster>> GetFiltered(TransactionListFilter filter, List<int> accessibleBranchIds)
        {
            // A requested branch outside the caller's accessible set is dropped; with no request,
            // all accessible branches are used. Example: requested 1 and 4 with accessible 1, 2
            // and 3 gives only branch 1.
            var branchIds = filter.BranchIds != null && filter.BranchIds.Any()
                ? filter.BranchIds.Intersect(accessibleBranchIds).ToList()
                : accessibleBranchIds;

            // An empty branch list means nothing is visible, so no query is sent.
            if (!branchIds.Any()) return Enumerable.Empty<VendorPaymentMaster>();

            // Each optional filter is switched off when its value is null; SearchText matches
            // inside the voucher number, vendor name or reference number, and Dapper expands
            // @BranchIds into the IN list.
            SqlQuery = @"
SELECT m.*, v.`ClientName` AS VendorName, v.`ClientCode` AS VendorCode, v.`Email` AS VendorEmail,
       b.`Name` AS BranchName, pm.`ModeName` AS PayModeName, a.`AccName` AS PaidFromAccName, cur.`Code` AS CurrencyCode,
       bca.`AccName` AS BankChargesAccName, woa.`AccName` AS WriteOffAccName
FROM `TblVendorPaymentMaster` m
INNER JOIN `TblClient` v ON m.`VendorId` = v.`Id`
INNER JOIN `TblBranch` b ON m.`BranchId` = b.`Id`
INNER JOIN `TblPaymentMode` pm ON m.`PayModeId` = pm.`Id`
INNER JOIN `TblAccount` a ON m.`PaidFromAccId` = a.`Id`
INNER JOIN `TblCurrency` cur ON m.`CurrencyId` = cur.`Id`
LEFT JOIN `TblAccount` bca ON m.`BankChargesAccId` = bca.`Id`
LEFT JOIN `TblAccount` woa ON m.`WriteOffAccId` = woa.`Id`
WHERE m.`BranchId` IN @BranchIds
  AND (@FromDate IS NULL OR m.`VchDateTime` >= @FromDate)
  AND (@ToDate IS NULL OR m.`VchDateTime` <= @ToDate)
  AND (@Status IS NULL OR m.`Status` = @Status)
  AND (@ClientId IS NULL OR m.`VendorId` = @ClientId)
  AND (@PayModeId IS NULL OR m.`PayModeId` = @PayModeId)
  AND (@SearchText IS NULL OR m.`FullVchNo` LIKE CONCAT('%', @SearchText, '%') OR v.`ClientName` LIKE CONCAT('%', @SearchText, '%')
       OR m.`RefNo` LIKE CONCAT('%', @SearchText, '%'))
ORDER BY m.`VchNo` DESC";

            // LIMIT is appended only when a limit is set, so results are unbounded otherwise.
            if (filter.Limit.HasValue)
            {
                SqlQuery += " LIMIT @Limit;";
            }
            else
            {
                SqlQuery += ";";
            }

            return await GetDataListAsync<VendorPaymentMaster>(SqlQuery, new
            {
                BranchIds = branchIds,
                filter.FromDate,
                filter.ToDate,
                filter.Status,
                filter.ClientId,
                filter.PayModeId,
                filter.SearchText,
                filter.Limit
            });
        }
    }
}
