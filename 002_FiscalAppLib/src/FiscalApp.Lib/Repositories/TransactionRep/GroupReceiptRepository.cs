/*
 * Records one receipt from a client group and splits it into one customer payment per member
 * customer, all linked to a row in TblGroupReceiptMaster. Add, update and cancel each run inside
 * one connection transaction. ValidateGroupAsync first derives the adjusted, write-off and excess
 * totals and loads the preference field. BuildCustomerPayments turns the lines into member
 * payments, each is stored and posted with postJournal: false, and PostGroupJournalAsync then
 * writes one balanced journal for the whole group. Update and cancel lock the group row and its
 * member payments, and refuse to go on once a bank deposit, a reconciliation or used excess credit
 * depends on them; the fetch side returns filtered lists and one receipt with printable HTML rows.
 */
using System.Net;
using System.Text;
using Dapper;
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.NonDBModels;
using FiscalApp.Models.TransModels.FinancialModels;
using FiscalApp.Models.TransModels.SalesModels;
using FiscalApp.Models.UiModels;

namespace FiscalApp.Lib.Repositories.TransactionRep
{
    /// <summary>
    /// Extends CustomerPaymentRepository and calls its allocation, posting, voucher numbering and
    /// permission helpers, using the inherited SqlQuery and preference fields.
    /// </summary>
    public class GroupReceiptRepository : CustomerPaymentRepository, IGroupReceiptRepository
    {
        /// <summary>
        /// Serves as the journal RefType of the group's entries and as the entity type of the
        /// group's activity log entries. EnsureGroupChangeAllowedAsync and CancelJournalAsync find
        /// the group's journal by this value plus the group id.
        /// </summary>
        private const string RefType = "GroupReceipt";

        /// <summary>
        /// Shared head of both fetch queries, which append their own WHERE. Branch, group, pay
        /// mode, deposit account and currency are inner joins, so a group row missing any of them
        /// is not returned. The bank charges, write-off and excess customer names are optional.
        /// CustomerCount counts distinct member customers whose payment has an excess or at least
        /// one detail row, so a member payment with neither is not counted.
        /// </summary>
        private const string GroupSelect = @"
SELECT g.*, cg.`Name` AS ClientGroupName, b.`Name` AS BranchName, pm.`ModeName` AS PayModeName,
       a.`AccName` AS DepositAccName, cur.`Code` AS CurrencyCode, bca.`AccName` AS BankChargesAccName,
       woa.`AccName` AS WriteOffAccName, ec.`ClientName` AS ExcessCustomerName,
       (SELECT COUNT(DISTINCT p.`CustomerId`) FROM `TblCustomerPaymentMaster` p
        WHERE p.`GroupReceiptId` = g.`Id` AND (p.`ExcessAmount` > 0
              OR EXISTS (SELECT 1 FROM `TblCustomerPaymentDetail` d WHERE d.`PaymentId` = p.`Id`))) AS CustomerCount
FROM `TblGroupReceiptMaster` g
INNER JOIN `TblClientGroup` cg ON g.`ClientGroupId` = cg.`Id`
INNER JOIN `TblBranch` b ON g.`BranchId` = b.`Id`
INNER JOIN `TblPaymentMode` pm ON g.`PayModeId` = pm.`Id`
INNER JOIN `TblAccount` a ON g.`DepositAccId` = a.`Id`
INNER JOIN `TblCurrency` cur ON g.`CurrencyId` = cur.`Id`
LEFT JOIN `TblAccount` bca ON g.`BankChargesAccId` = bca.`Id`
LEFT JOIN `TblAccount` woa ON g.`WriteOffAccId` = woa.`Id`
LEFT JOIN `TblClient` ec ON g.`ExcessCustomerId` = ec.`Id`";

        public GroupReceiptRepository(ITenantContext tenantContext, IMasterRepository<Item> itemRepo,
            IMasterRepository<Unit> unitRepo) : base(tenantContext, itemRepo, unitRepo) { }

        #region Fetch

        /// <summary>
        /// Lists group receipts for the list screen, restricted to branches the caller may see.
        /// </summary>
        public async Task<IEnumerable<GroupReceiptMaster>> GetGroupReceiptsAsync(TransactionListFilter filter,
            List<int> accessibleBranchIds)
        {
            // A branch filter is narrowed to the accessible branches, and with no filter every
            // accessible branch applies. Example: filter {1,4} with accessible {1,2,3} gives {1}.
            // Filter {4} alone gives an empty set, and the method returns nothing without
            // querying.
            var branchIds = filter.BranchIds != null && filter.BranchIds.Any()
                ? filter.BranchIds.Intersect(accessibleBranchIds).ToList() : accessibleBranchIds;
            if (!branchIds.Any())
                return Enumerable.Empty<GroupReceiptMaster>();

            // Each optional filter uses the '@X IS NULL OR ...' form, so a null filter value
            // switches that condition off. A client filter matches a group when any of its member
            // payments belongs to that client. The search text is matched against the voucher
            // number, the group name and the reference number. Highest voucher numbers come first.
            SqlQuery = $@"{GroupSelect}
WHERE g.`BranchId` IN @BranchIds
  AND (@FromDate IS NULL OR g.`VchDateTime` >= @FromDate)
  AND (@ToDate IS NULL OR g.`VchDateTime` <= @ToDate)
  AND (@Status IS NULL OR g.`Status` = @Status)
  AND (@PayModeId IS NULL OR g.`PayModeId` = @PayModeId)
  AND (@ClientId IS NULL OR EXISTS (SELECT 1 FROM `TblCustomerPaymentMaster` p WHERE p.`GroupReceiptId` = g.`Id` AND p.`CustomerId` = @ClientId))
  AND (@SearchText IS NULL OR g.`FullVchNo` LIKE CONCAT('%', @SearchText, '%') OR cg.`Name` LIKE CONCAT('%', @SearchText, '%')
       OR g.`RefNo` LIKE CONCAT('%', @SearchText, '%'))
ORDER BY g.`VchNo` DESC";
            // LIMIT is appended only when a limit is given. The Limit parameter is passed either
            // way and is unused when absent.
            SqlQuery += filter.Limit.HasValue ? " LIMIT @Limit;" : ";";

            return await GetDataListAsync<GroupReceiptMaster>(SqlQuery, new
            {
                BranchIds = branchIds,
                filter.FromDate,
                filter.ToDate,
                Status = filter.Status,
                filter.PayModeId,
                filter.ClientId,
                filter.SearchText,
                filter.Limit
            });
        }

        /// <summary>
        /// Loads one group receipt with its allocation lines and the HTML fragments its print
        /// layout uses. Returns null when the id is not found.
        /// </summary>
        public async Task<GroupReceiptMaster?> GetGroupReceiptByIdAsync(int id)
        {
            SqlQuery = $"{GroupSelect} WHERE g.`Id` = @Id;";
            var master = await GetDataSingleAsync<GroupReceiptMaster?>(SqlQuery, new { Id = id });
            if (master == null) return null;

            // Returns one row per allocation detail of every member payment of the group. An
            // allocation points at either an invoice or an opening balance, so COALESCE takes the
            // number, date and amount from whichever side joined. DueDate comes only from
            // invoices, and InvoiceAmount falls back to 0. Ordering by customer name, then invoice
            // date, keeps each customer's rows together for the header and subtotal rows built
            // next.
            SqlQuery = @"
SELECT p.`CustomerId`, d.`InvoiceId`, d.`OpeningBalanceId`, d.`PayAmount`, d.`WriteOffAmount`,
       p.`Id` AS PaymentId, p.`FullVchNo` AS PaymentFullVchNo, c.`ClientName` AS CustomerName, c.`ClientCode` AS CustomerCode,
       COALESCE(i.`FullVchNo`, ob.`FullVchNo`) AS InvoiceFullVchNo,
       COALESCE(i.`VchDateTime`, ob.`VchDateTime`) AS InvoiceDate,
       i.`DueDate`,
       COALESCE(i.`TotalAmountWithTax`, ob.`Amount`, 0) AS InvoiceAmount
FROM `TblCustomerPaymentMaster` p
INNER JOIN `TblCustomerPaymentDetail` d ON d.`PaymentId` = p.`Id`
INNER JOIN `TblClient` c ON p.`CustomerId` = c.`Id`
LEFT JOIN `TblInvoiceMaster` i ON d.`InvoiceId` = i.`Id`
LEFT JOIN `TblCustomerOpeningBalance` ob ON d.`OpeningBalanceId` = ob.`Id`
WHERE p.`GroupReceiptId` = @Id
ORDER BY c.`ClientName`, InvoiceDate, d.`Id`;";
            master.Lines = (await GetDataListAsync<GroupReceiptLine>(SqlQuery, new { Id = id })).ToList();

            // Within each customer's rows, the first carries the customer header row and the last
            // carries the subtotal row, so the template can emit them around that customer's
            // lines. A customer with a single line gets both on that one line.
            foreach (var group in master.Details.GroupBy(l => l.CustomerId))
            {
                var lines = group.ToList();
                lines[0].CustomerHeaderRow = BuildCustomerHeaderRow(lines);
                lines[^1].CustomerSubtotalRow = BuildCustomerSubtotalRow(lines);
            }

            master.SummaryRows = BuildSummaryRows(master);
            // Empty when the receipt is not cancelled, so the template can always insert it.
            master.CancelledStamp = master.Status == CustomerPaymentStatus.Cancelled
                ? "<div style=\"color:#dc2626; font-size:16px; font-weight:bold; margin-top:4px;\">CANCELLED</div>" : "";
            return master;
        }

        /// <summary>
        /// HTML-encodes text for the generated rows, and null becomes an empty string. Names, codes
        /// and voucher numbers placed into the markup all go through it.
        /// </summary>
        private static string E(string? s) => WebUtility.HtmlEncode(s ?? "");

        /// <summary>
        /// Builds a full-width row naming the customer, with the code in brackets only when present
        /// and the member payment's voucher number floated right. Only the first line is read,
        /// since the caller passes lines of a single customer.
        /// </summary>
        private static string BuildCustomerHeaderRow(List<GroupReceiptLine> lines)
        {
            var line = lines[0];
            var code = string.IsNullOrEmpty(line.CustomerCode) ? "" : $" <span style=\"font-weight:normal; color:#666;\">({E(line.CustomerCode)})</span>";
            return $"<tr style=\"background:#f1f5f9;\"><td colspan=\"6\" style=\"padding:7px 8px; font-weight:bold;\">{E(line.CustomerName)}{code}"
                   + $"<span style=\"float:right; font-weight:normal; color:#666; font-size:11px;\">{E(line.PaymentFullVchNo)}</span></td></tr>";
        }

        /// <summary>
        /// Sums PaidAmount over the customer's lines and formats it with two decimals. Digit
        /// grouping and the decimal separator follow the current culture.
        /// </summary>
        private static string BuildCustomerSubtotalRow(List<GroupReceiptLine> lines)
        {
            return $"<tr><td colspan=\"5\" style=\"padding:5px 8px; text-align:right; color:#666; border-bottom:1px solid #ddd;\">Subtotal</td>"
                   + $"<td style=\"padding:5px 8px; text-align:right; font-weight:bold; border-bottom:1px solid #ddd;\">{lines.Sum(l => l.PaidAmount):N2}</td></tr>";
        }

        /// <summary>
        /// Builds the label/value rows of the totals box. Amount received is always shown in bold,
        /// while the bank charges, write-off and excess rows appear only when positive.
        /// </summary>
        private static string BuildSummaryRows(GroupReceiptMaster r)
        {
            var sb = new StringBuilder();
            // Local helper that appends one two-cell row to the shared StringBuilder. The bold
            // flag enlarges only the value cell.
            void Row(string label, string value, bool bold = false)
                => sb.Append($"<tr><td style=\"padding:3px 0; color:#666;\">{label}</td><td style=\"padding:3px 0; text-align:right;{(bold ? " font-weight:bold; font-size:14px;" : "")}\">{value}</td></tr>");

            Row("Amount Received", $"{r.AmountReceived:N2} {E(r.CurrencyCode)}", true);
            if (r.BankCharges > 0) Row("Bank Charges", r.BankCharges.ToString("N2"));
            if (r.WriteOffAmount > 0) Row("Write-off", r.WriteOffAmount.ToString("N2"));
            // Write-off settles invoices without cash, so it is taken out of the adjusted total.
            // Example: adjusted 1,000.00 with 50.00 written off shows 950.00 applied.
            Row("Applied to Invoices", (r.AmountAdjusted - r.WriteOffAmount).ToString("N2"));
            // The label depends on whether the excess was booked as income or left as credit for
            // the excess customer, whose name is encoded.
            if (r.ExcessAmount > 0)
                Row(r.ExcessToIncome
                    ? "Excess (taken as income)"
                    : "Excess (credit to " + E(r.ExcessCustomerName) + ")", r.ExcessAmount.ToString("N2"));
            return sb.ToString();
        }

        /// <summary>
        /// Every open invoice and opening balance of the group's member customers — the source
        /// list of the payment screen.
        /// <paramref name="excludeGroupReceiptId"/> keeps a group payment's own
        /// allocations out of the due amounts while it is being edited.
        /// </summary>
        public async Task<IEnumerable<InvoiceDueDto>> GetGroupDueItemsAsync(int clientGroupId, int excludeGroupReceiptId = 0)
        {
            // Members are taken from the group's current membership.
            SqlQuery = "SELECT `Id` FROM `TblClient` WHERE `ClientGroupId` = @GroupId;";
            var customerIds = (await GetDataListAsync<int>(SqlQuery, new { GroupId = clientGroupId })).ToList();

            var excludePaymentIds = new List<int>();
            // When editing, customers already on the receipt are added even if they have since
            // left the group, so their allocated items still appear. Their member payment ids are
            // collected so those payments can be left out.
            if (excludeGroupReceiptId > 0)
            {
                SqlQuery = "SELECT `Id`, `CustomerId` FROM `TblCustomerPaymentMaster` WHERE `GroupReceiptId` = @Id;";
                var members = (await GetDataListAsync<(int Id, int CustomerId)>(SqlQuery, new { Id = excludeGroupReceiptId })).ToList();
                excludePaymentIds = members.Select(c => c.Id).ToList();
                customerIds = customerIds.Union(members.Select(c => c.CustomerId)).ToList();
            }

            // Hands the combined customer list and the member payment ids to the inherited
            // GetDueItemsAsync.
            return await GetDueItemsAsync(customerIds, excludePaymentIds);
        }

        #endregion

        #region Add

        /// <summary>
        /// Creates the group receipt, its member payments and the group journal in one transaction,
        /// and returns the new group id.
        /// </summary>
        public async Task<int> AddGroupReceiptAsync(GroupReceiptMaster model)
        {
            // Authorization and validation run before a connection is opened. ValidateGroupAsync
            // also sets the preference field that PostGroupJournalAsync reads later, so it must
            // come first.
            if (!await IsUserAuthorizeAsync(model.UserIdAdd, AppActivity.Payments, RightType.Add))
                throw new UnauthorizedAccessException("Not authorised to receive payments");

            await ValidateGroupAsync(model);

            using var cn = DapperConnection();
            if (cn.State == System.Data.ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                // No customer is on the receipt yet, so every line customer and the excess
                // customer are checked against the group.
                await EnsureCustomersInGroupAsync(cn, transaction, model, Enumerable.Empty<int>());

                // The group draws its number from the customer payment series, numbered against
                // TblCustomerPaymentMaster.VchNo. Member payments copy this VchNo and differ only
                // by a /n suffix in FullVchNo.
                var (vchNo, fullVchNo) = await AssignVoucherNoAsync(cn, transaction,
                    VoucherType.CustomerPayment, "TblCustomerPaymentMaster", "VchNo");
                model.VchTypeId = (int)VoucherType.CustomerPayment;
                model.VchNo = vchNo;
                model.FullVchNo = fullVchNo;
                // A new group always starts as OnAccount.
                model.Status = CustomerPaymentStatus.OnAccount;

                // Member payments reference the group's id, so the master is inserted first.
                SqlQuery = @"
INSERT INTO `TblGroupReceiptMaster`
(`VchTypeId`, `VchNo`, `FullVchNo`, `VchDateTime`, `BranchId`, `ClientGroupId`, `PayModeId`, `DepositAccId`,
 `CurrencyId`, `ExchangeRate`, `AmountReceived`, `AmountAdjusted`, `ExcessAmount`, `ExcessCustomerId`, `ExcessToIncome`, `Status`, `Note`,
 `RefNo`, `RefDate`, `DrawerBank`, `BankCharges`, `BankChargesAccId`, `WriteOffAmount`, `WriteOffAccId`, `UserIdAdd`)
VALUES
(@VchTypeId, @VchNo, @FullVchNo, @VchDateTime, @BranchId, @ClientGroupId, @PayModeId, @DepositAccId,
 @CurrencyId, @ExchangeRate, @AmountReceived, @AmountAdjusted, @ExcessAmount, @ExcessCustomerId, @ExcessToIncome, @Status, @Note,
 @RefNo, @RefDate, @DrawerBank, @BankCharges, @BankChargesAccId, @WriteOffAmount, @WriteOffAccId, @UserIdAdd);
SELECT LAST_INSERT_ID();";
                model.Id = await cn.ExecuteScalarAsync<int>(SqlQuery, GroupParams(model), transaction);

                // Must come after the master insert, because each member payment copies model.Id
                // into GroupReceiptId along with the voucher fields set above.
                var payments = BuildCustomerPayments(model);
                // Collects the exchange gain or loss returned by each member's posting, keyed by
                // customer, for the group journal.
                var gainLoss = new Dictionary<int, decimal>();
                int suffix = 1;
                foreach (var payment in payments)
                {
                    // Suffixes follow the order BuildCustomerPayments produces: first appearance
                    // in the lines, with an excess-only customer last. Example: group GR-7 with
                    // two customers gives GR-7/1 and GR-7/2.
                    payment.FullVchNo = $"{model.FullVchNo}/{suffix++}";
                    // Allocations are prepared before the insert. The returned sources go to
                    // PostPaymentAsync once the payment has an id.
                    var (sources, _) = await PrepareAllocationsAsync(cn, transaction, payment);
                    payment.Id = await InsertCustomerPaymentAsync(cn, transaction, payment);
                    // postJournal: false leaves journal posting to PostGroupJournalAsync below, so
                    // the group gets one journal rather than one per member.
                    gainLoss[payment.CustomerId] = await PostPaymentAsync(cn, transaction, payment, sources, 0, model.UserIdAdd, isEdit: false, postJournal: false);

                    await ActivityLogHelper.LogAsync(cn, transaction, "CustomerPayment", payment.Id, "Created",
                        $"Payment {payment.FullVchNo} recorded for {payment.AmountReceived:N2} via group payment {model.FullVchNo}.", model.UserIdAdd);
                }

                // Runs after every member posting, so all gain/loss values are known.
                await PostGroupJournalAsync(cn, transaction, model, payments, gainLoss);

                await ActivityLogHelper.LogAsync(cn, transaction, RefType, model.Id, "Created",
                    $"Group payment {model.FullVchNo} recorded for {model.AmountReceived:N2} from {payments.Count} customer(s).", model.UserIdAdd);

                transaction.Commit();
                return model.Id;
            }
            catch (Exception ex)
            {
                // Undoes the whole transaction, then rethrows with the same message and keeps the
                // original as the inner exception.
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
        }

        #endregion

        #region Modify

        /// <summary>
        /// Rebuilds an existing group receipt from the submitted model. It keeps the voucher
        /// number, the creator and each member payment voucher whose customer is still present.
        /// Returns true on commit; failures roll back and rethrow.
        /// </summary>
        public async Task<bool> UpdateGroupReceiptAsync(GroupReceiptMaster model)
        {
            // When no modifier is supplied, the creator's id is used.
            int userId = model.UserIdModify ?? model.UserIdAdd;
            await EnsureModifyRightAsync(userId, AppActivity.Payments, "TblGroupReceiptMaster", model.Id,
                "group payment", draftAware: false);

            await ValidateGroupAsync(model);

            using var cn = DapperConnection();
            if (cn.State == System.Data.ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                // Locks the group row for the rest of the transaction, so concurrent edits or
                // cancels of the same group wait.
                SqlQuery = "SELECT * FROM `TblGroupReceiptMaster` WHERE `Id` = @Id FOR UPDATE;";
                var existing = await cn.QuerySingleOrDefaultAsync<GroupReceiptMaster>(SqlQuery, new { model.Id }, transaction)
                    ?? throw new InvalidOperationException("Group payment not found.");
                if (existing.Status == CustomerPaymentStatus.Cancelled)
                    throw new InvalidOperationException("A cancelled group payment cannot be modified.");
                if (existing.ClientGroupId != model.ClientGroupId)
                    throw new InvalidOperationException("The client group of a group payment cannot be changed. Cancel it and record a new one.");

                // Existing member payments are rebuilt: their effects undone, details replaced,
                // then amounts are re-derived from the (new) lines below.
                var oldPayments = await LoadCustomerPaymentsAsync(cn, transaction, existing.Id);
                // Checked against the member payments as stored, before their effects are undone.
                await EnsureGroupChangeAllowedAsync(cn, transaction, existing, oldPayments, "modified");
                // Customers already on the receipt are exempt, so one who has since left the group
                // can stay. Only newly added customers must belong to the group now.
                await EnsureCustomersInGroupAsync(cn, transaction, model, oldPayments.Select(p => p.CustomerId));

                // Gathers every allocation of the old member payments as returned while undoing
                // them. After posting, these are used to recalculate invoices and opening balances
                // that are no longer allocated.
                var oldSources = new List<CustomerPaymentDetail>();
                foreach (var op in oldPayments)
                    oldSources.AddRange(await UndoPaymentEffectsAsync(cn, transaction, op.Id));

                // Numbering, creator and status come from the stored row or are reset here,
                // whatever the caller sent.
                model.VchTypeId = existing.VchTypeId;
                model.VchNo = existing.VchNo;
                model.FullVchNo = existing.FullVchNo;
                model.UserIdAdd = existing.UserIdAdd;
                model.UserIdModify = userId;
                model.Status = CustomerPaymentStatus.OnAccount;

                // VchNo, FullVchNo, ClientGroupId, Status and UserIdAdd are left out of the SET,
                // so the stored values stay.
                SqlQuery = @"
UPDATE `TblGroupReceiptMaster` SET
    `VchDateTime` = @VchDateTime, `BranchId` = @BranchId, `PayModeId` = @PayModeId, `DepositAccId` = @DepositAccId,
    `CurrencyId` = @CurrencyId, `ExchangeRate` = @ExchangeRate, `AmountReceived` = @AmountReceived,
    `AmountAdjusted` = @AmountAdjusted, `ExcessAmount` = @ExcessAmount, `ExcessCustomerId` = @ExcessCustomerId,
    `ExcessToIncome` = @ExcessToIncome, `Note` = @Note,
    `RefNo` = @RefNo, `RefDate` = @RefDate, `DrawerBank` = @DrawerBank,
    `BankCharges` = @BankCharges, `BankChargesAccId` = @BankChargesAccId,
    `WriteOffAmount` = @WriteOffAmount, `WriteOffAccId` = @WriteOffAccId,
    `UserIdModify` = @UserIdModify
WHERE `Id` = @Id;";
                await cn.ExecuteAsync(SqlQuery, GroupParams(model), transaction);

                // BuildCustomerPayments reads model.Id, VchNo and the modifier set above.
                var payments = BuildCustomerPayments(model);
                var gainLoss = new Dictionary<int, decimal>();
                // New customers are numbered after the highest existing suffix, counting cancelled
                // members too, so a new member voucher never repeats an earlier one.
                int nextSuffix = NextSuffix(oldPayments, existing.FullVchNo);
                foreach (var payment in payments)
                {
                    // A customer already on the receipt reuses its member payment, even one
                    // cancelled by an earlier edit, which UpdateCustomerPaymentAsync then makes
                    // active again. LoadCustomerPaymentsAsync orders by Id, so the earliest
                    // payment of that customer is matched.
                    var match = oldPayments.FirstOrDefault(p => p.CustomerId == payment.CustomerId);
                    payment.FullVchNo = match?.FullVchNo ?? $"{model.FullVchNo}/{nextSuffix++}";
                    var (sources, _) = await PrepareAllocationsAsync(cn, transaction, payment);

                    if (match != null)
                    {
                        payment.Id = match.Id;
                        // The member payment keeps its original creator.
                        payment.UserIdAdd = match.UserIdAdd;
                        await UpdateCustomerPaymentAsync(cn, transaction, payment);
                    }
                    else
                        payment.Id = await InsertCustomerPaymentAsync(cn, transaction, payment);

                    // isEdit is true only for reused member payments, and postJournal: false again
                    // leaves the journal to the group.
                    gainLoss[payment.CustomerId] = await PostPaymentAsync(cn, transaction, payment, sources, 0, userId, isEdit: match != null, postJournal: false);

                    await ActivityLogHelper.LogAsync(cn, transaction, "CustomerPayment", payment.Id, match != null ? "Modified" : "Created",
                        $"Payment {payment.FullVchNo} set to {payment.AmountReceived:N2} via group payment {model.FullVchNo}.", userId);
                }

                // A customer dropped from the group payment keeps its voucher, zeroed and cancelled.
                foreach (var old in oldPayments.Where(o => o.Status != CustomerPaymentStatus.Cancelled
                                                           && !payments.Any(p => p.CustomerId == o.CustomerId)))
                {
                    // Applies only to members still active. Every amount and account link is
                    // zeroed, so the cancelled voucher carries no value but keeps its number.
                    SqlQuery = @"
UPDATE `TblCustomerPaymentMaster` SET `Status` = @Status, `CancelReason` = @Reason, `AmountReceived` = 0, `AmountAdjusted` = 0,
    `ExcessAmount` = 0, `BankCharges` = 0, `BankChargesAccId` = NULL, `WriteOffAmount` = 0, `WriteOffAccId` = NULL, `UserIdModify` = @UserId
WHERE `Id` = @Id;";
                    await cn.ExecuteAsync(SqlQuery, new { Status = (int)CustomerPaymentStatus.Cancelled, Reason = "Removed from group payment " + model.FullVchNo, UserId = userId, Id = old.Id }, transaction);
                    await ActivityLogHelper.LogAsync(cn, transaction, "CustomerPayment", old.Id, "Cancelled", "Removed from group payment " + model.FullVchNo + ".", userId);
                }

                // Old allocations with no positive line for the same invoice or opening balance in
                // the new model are not posted again, so their status is recalculated here. Both
                // ids are compared, so an invoice line never matches an opening balance line.
                foreach (var removed in oldSources.Where(o => !model.Lines.Any(l => l.PayAmount > 0
                                                              && l.InvoiceId == o.InvoiceId && l.OpeningBalanceId == o.OpeningBalanceId)))
                {
                    if (removed.InvoiceId.HasValue)
                        await RecalculatePaymentStatusAsync(cn, transaction, removed.InvoiceId.Value, isInvoice: true);
                    else if (removed.OpeningBalanceId.HasValue)
                        await RecalculatePaymentStatusAsync(cn, transaction, removed.OpeningBalanceId.Value, isInvoice: false);
                }

                // Posted after dropped members and removed allocations are settled, from the
                // rebuilt member payments and their gain/loss values.
                await PostGroupJournalAsync(cn, transaction, model, payments, gainLoss);

                await ActivityLogHelper.LogAsync(cn, transaction, RefType, model.Id, "Modified",
                    $"Group payment {model.FullVchNo} modified: received {model.AmountReceived:N2}, applied {model.AmountAdjusted:N2}.", userId);

                transaction.Commit();
                return true;
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
        }

        #endregion

        #region Cancel

        /// <summary>
        /// Cancels the group receipt and every active member payment, and reverses the group
        /// journal. Returns whether the group row update affected a row.
        /// </summary>
        public async Task<bool> CancelGroupReceiptAsync(int id, string? reason, int userId)
        {
            await EnsureCancelRightAsync(userId, AppActivity.Payments, "customer payments");
            // The reason is required. It is trimmed and cut to 500 characters before being stored
            // on the group and on each member payment.
            if (string.IsNullOrWhiteSpace(reason))
                throw new InvalidOperationException("A cancellation reason is required.");

            reason = reason.Trim();
            if (reason.Length > 500) reason = reason.Substring(0, 500);

            using var cn = DapperConnection();
            if (cn.State == System.Data.ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                // Same row lock as in UpdateGroupReceiptAsync.
                SqlQuery = "SELECT * FROM `TblGroupReceiptMaster` WHERE `Id` = @Id FOR UPDATE;";
                var existing = await cn.QuerySingleOrDefaultAsync<GroupReceiptMaster>(SqlQuery, new { Id = id }, transaction)
                    ?? throw new InvalidOperationException("Group payment not found.");
                if (existing.Status == CustomerPaymentStatus.Cancelled)
                    throw new InvalidOperationException("Group payment is already cancelled.");

                var payments = await LoadCustomerPaymentsAsync(cn, transaction, id);
                await EnsureGroupChangeAllowedAsync(cn, transaction, existing, payments, "cancelled");

                // The reversal is dated today, not the receipt date. It is made once for the whole
                // group, since member postings were made with postJournal: false.
                await CancelJournalAsync(cn, transaction, RefType, id, DateTime.Today, "Reversal of " + existing.FullVchNo + " - Cancelled");

                // Members already cancelled, for example dropped by an earlier edit, are skipped.
                foreach (var payment in payments.Where(p => p.Status != CustomerPaymentStatus.Cancelled))
                {
                    // Credit effects are restored for each member before it is marked cancelled.
                    await RestoreCreditEffectsAsync(cn, transaction, payment.Id);

                    SqlQuery = "UPDATE `TblCustomerPaymentMaster` SET `Status` = @Status, `CancelReason` = @Reason, `UserIdModify` = @UserId WHERE `Id` = @Id;";
                    await cn.ExecuteAsync(SqlQuery, new
                    {
                        Status = (int)CustomerPaymentStatus.Cancelled,
                        Reason = reason,
                        UserId = userId,
                        Id = payment.Id
                    }, transaction);

                    // Details are not deleted on cancel. They are read back after the status
                    // change, so each affected invoice or opening balance is recalculated and
                    // logged within the same transaction.
                    SqlQuery = "SELECT `InvoiceId`, `OpeningBalanceId` FROM `TblCustomerPaymentDetail` WHERE `PaymentId` = @Id;";
                    var allocations = (await cn.QueryAsync<(int? InvoiceId, int? OpeningBalanceId)>(SqlQuery, new { Id = payment.Id }, transaction)).ToList();
                    foreach (var alloc in allocations)
                    {
                        if (alloc.InvoiceId.HasValue)
                        {
                            await RecalculatePaymentStatusAsync(cn, transaction, alloc.InvoiceId.Value, isInvoice: true);
                            await ActivityLogHelper.LogAsync(cn, transaction, "Invoice", alloc.InvoiceId.Value, "PaymentCancelled",
                                "Payment " + payment.FullVchNo + " cancelled.", userId);
                        }
                        else if (alloc.OpeningBalanceId.HasValue)
                        {
                            await RecalculatePaymentStatusAsync(cn, transaction, alloc.OpeningBalanceId.Value, isInvoice: false);
                            await ActivityLogHelper.LogAsync(cn, transaction, "CustomerOpeningBalance", alloc.OpeningBalanceId.Value, "PaymentCancelled",
                                "Payment " + payment.FullVchNo + " cancelled.", userId);
                        }
                    }

                    await ActivityLogHelper.LogAsync(cn, transaction, "CustomerPayment", payment.Id, "Cancelled",
                        "Cancelled with group payment " + existing.FullVchNo + ". Reason: " + reason, userId);
                }

                // The group row is cancelled last, after all of its members.
                SqlQuery = "UPDATE `TblGroupReceiptMaster` SET `Status` = @Status, `CancelReason` = @Reason, `UserIdModify` = @UserId WHERE `Id` = @Id;";
                var rows = await cn.ExecuteAsync(SqlQuery, new
                {
                    Status = (int)CustomerPaymentStatus.Cancelled,
                    Reason = reason,
                    UserId = userId,
                    Id = id
                }, transaction);

                await ActivityLogHelper.LogAsync(cn, transaction, RefType, id, "Cancelled", "Cancelled. Reason: " + reason, userId);

                transaction.Commit();
                return rows > 0;
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// One customer payment per customer with a non-zero share of the group payment.
        /// The excess goes to the excess customer's payment; bank charges are spread in
        /// proportion to each payment's amount received.
        /// </summary>
        private static List<CustomerPaymentMaster> BuildCustomerPayments(GroupReceiptMaster model)
        {
            // Lines with no positive amount are dropped. Customer order is the order of first
            // appearance in the remaining lines.
            var lines = model.Lines.Where(l => l.PayAmount > 0).ToList();
            var customerIds = lines.Select(l => l.CustomerId).Distinct().ToList();
            // An excess customer with no lines of their own still gets a payment that carries only
            // the excess.
            if (model.ExcessAmount > 0 && model.ExcessCustomerId.HasValue
                && !customerIds.Contains(model.ExcessCustomerId.Value))
                customerIds.Add(model.ExcessCustomerId.Value);

            var payments = customerIds.Select(customerId =>
            {
                var customerLines = lines.Where(l => l.CustomerId == customerId).ToList();
                // The cash this customer applied is the settled amount less write-off. Example:
                // lines of 600 (20 written off) and 400 give 980.
                decimal applied = customerLines.Sum(l => l.PayAmount - l.WriteOffAmount);
                // Only the excess customer's payment includes the excess and may carry
                // ExcessToIncome. After validation, the member AmountReceived values therefore add
                // up to the group's AmountReceived: sum of (PayAmount − WriteOff) + ExcessAmount.
                // A write-off account is set only on members that write something off. UserIdAdd
                // takes the modifier when there is one.
                var payment = new CustomerPaymentMaster
                {
                    VchTypeId = model.VchTypeId,
                    VchNo = model.VchNo,
                    VchDateTime = model.VchDateTime,
                    BranchId = model.BranchId,
                    CustomerId = customerId,
                    PayModeId = model.PayModeId,
                    DepositAccId = model.DepositAccId,
                    CurrencyId = model.CurrencyId,
                    ExchangeRate = model.ExchangeRate,
                    AmountReceived = applied + (customerId == model.ExcessCustomerId ? model.ExcessAmount : 0),
                    ExcessToIncome = customerId == model.ExcessCustomerId && model.ExcessToIncome,
                    Status = CustomerPaymentStatus.OnAccount,
                    Note = model.Note,
                    RefNo = model.RefNo,
                    RefDate = model.RefDate,
                    DrawerBank = model.DrawerBank,
                    WriteOffAccId = customerLines.Any(l => l.WriteOffAmount > 0) ? model.WriteOffAccId : null,
                    GroupReceiptId = model.Id,
                    UserIdAdd = model.UserIdModify ?? model.UserIdAdd,
                    UserIdModify = model.UserIdModify,
                    Allocations = customerLines.Select(l => new CustomerPaymentDetail
                    {
                        InvoiceId = l.InvoiceId,
                        OpeningBalanceId = l.OpeningBalanceId,
                        PayAmount = l.PayAmount,
                        WriteOffAmount = l.WriteOffAmount
                    }).ToList()
                };
                return payment;
            }).ToList();

            // Skipped when there are no charges. The AmountReceived test also keeps the share
            // calculation below from dividing by zero.
            if (model.BankCharges > 0 && model.AmountReceived > 0)
            {
                foreach (var payment in payments)
                {
                    // Each share is rounded to cents. Example: charges of 10.00 over three
                    // payments of 100 out of 300 give 3.33 each, 9.99 in total.
                    payment.BankCharges = Math.Round(model.BankCharges * payment.AmountReceived / model.AmountReceived, 2);
                    payment.BankChargesAccId = model.BankChargesAccId;
                }
                // The rounding difference goes to the largest payment, the first one on ties, so
                // the shares add up exactly to the group charge. In the example that payment gets
                // 3.34.
                var payer = payments.OrderByDescending(p => p.AmountReceived).First();
                payer.BankCharges += model.BankCharges - payments.Sum(p => p.BankCharges);
                // A share that rounds to zero, or below after the correction, is cleared along
                // with its account, so no member has a zero charge linked to an account.
                foreach (var payment in payments.Where(p => p.BankCharges <= 0))
                {
                    payment.BankCharges = 0;
                    payment.BankChargesAccId = null;
                }
            }

            return payments;
        }

        /// <summary>
        /// Dapper parameters for the group row, with Status passed as its int value. Shared by the
        /// insert and the update, each using the names it needs.
        /// </summary>
        private static object GroupParams(GroupReceiptMaster m) => new
        {
            m.Id, m.VchTypeId, m.VchNo, m.FullVchNo, m.VchDateTime, m.BranchId, m.ClientGroupId,
            m.PayModeId, m.DepositAccId, m.CurrencyId, m.ExchangeRate, m.AmountReceived, m.AmountAdjusted,
            m.ExcessAmount, m.ExcessCustomerId, m.ExcessToIncome, Status = (int)m.Status, m.Note,
            m.RefNo, m.RefDate, m.DrawerBank, m.BankCharges, m.BankChargesAccId, m.WriteOffAmount, m.WriteOffAccId,
            m.UserIdAdd, m.UserIdModify
        };

        /// <summary>
        /// Dapper parameters for member payments, shared by InsertCustomerPaymentAsync and
        /// UpdateCustomerPaymentAsync, again with Status as an int.
        /// </summary>
        private static object PaymentParams(CustomerPaymentMaster m) => new
        {
            m.Id, m.VchTypeId, m.VchNo, m.FullVchNo, m.VchDateTime, m.BranchId, m.CustomerId, m.PayModeId,
            m.DepositAccId, m.CurrencyId, m.ExchangeRate, m.AmountReceived, m.AmountAdjusted, m.ExcessAmount,
            m.ExcessToIncome, Status = (int)m.Status, m.Note, m.RefNo, m.RefDate, m.DrawerBank,
            m.BankCharges, m.BankChargesAccId, m.WriteOffAmount, m.WriteOffAccId, m.GroupReceiptId, m.UserIdAdd, m.UserIdModify
        };

        /// <summary>Member payments are stored with no credit applied.</summary>
        private async Task<int> InsertCustomerPaymentAsync(System.Data.IDbConnection cn, System.Data.IDbTransaction transaction, CustomerPaymentMaster payment)
        {
            SqlQuery = @"
INSERT INTO `TblCustomerPaymentMaster`
(`VchTypeId`, `VchNo`, `FullVchNo`, `VchDateTime`, `BranchId`, `CustomerId`, `PayModeId`, `DepositAccId`,
 `CurrencyId`, `ExchangeRate`, `AmountReceived`, `CreditApplied`, `AmountAdjusted`, `ExcessAmount`, `ExcessToIncome`, `Status`, `Note`,
 `RefNo`, `RefDate`, `DrawerBank`, `BankCharges`, `BankChargesAccId`, `WriteOffAmount`, `WriteOffAccId`,
 `GroupReceiptId`, `UserIdAdd`)
VALUES
(@VchTypeId, @VchNo, @FullVchNo, @VchDateTime, @BranchId, @CustomerId, @PayModeId, @DepositAccId,
 @CurrencyId, @ExchangeRate, @AmountReceived, 0, @AmountAdjusted, @ExcessAmount, @ExcessToIncome, @Status, @Note,
 @RefNo, @RefDate, @DrawerBank, @BankCharges, @BankChargesAccId, @WriteOffAmount, @WriteOffAccId,
 @GroupReceiptId, @UserIdAdd);
SELECT LAST_INSERT_ID();";
            // LAST_INSERT_ID is read in the same batch on the same connection, so it returns this
            // insert's id.
            var newId = await cn.ExecuteScalarAsync<int>(SqlQuery, PaymentParams(payment), transaction);
            // Runs right after the insert with the new id, inside the caller's transaction.
            await Helpers.CreditLeftoverGuard.ClearForNewCustomerDocumentAsync(cn, transaction,
                newId, CreditSourceType.Payment, CustomerCreditUsageType.CustomerPayment);
            return newId;
        }

        /// <summary>
        /// Overwrites a reused member payment. CancelReason is cleared and Status comes from the
        /// payment, so a member cancelled by an earlier edit becomes active again. Voucher numbers,
        /// the customer and the group link stay as stored.
        /// </summary>
        private async Task UpdateCustomerPaymentAsync(System.Data.IDbConnection cn, System.Data.IDbTransaction transaction, CustomerPaymentMaster payment)
        {
            SqlQuery = @"
UPDATE `TblCustomerPaymentMaster` SET
    `VchDateTime` = @VchDateTime, `BranchId` = @BranchId, `PayModeId` = @PayModeId, `DepositAccId` = @DepositAccId,
    `CurrencyId` = @CurrencyId, `ExchangeRate` = @ExchangeRate, `AmountReceived` = @AmountReceived, `CreditApplied` = 0,
    `AmountAdjusted` = @AmountAdjusted, `ExcessAmount` = @ExcessAmount, `ExcessToIncome` = @ExcessToIncome,
    `Status` = @Status, `CancelReason` = NULL, `Note` = @Note,
    `RefNo` = @RefNo, `RefDate` = @RefDate, `DrawerBank` = @DrawerBank,
    `BankCharges` = @BankCharges, `BankChargesAccId` = @BankChargesAccId,
    `WriteOffAmount` = @WriteOffAmount, `WriteOffAccId` = @WriteOffAccId,
    `UserIdModify` = @UserIdModify
WHERE `Id` = @Id;";
            await cn.ExecuteAsync(SqlQuery, PaymentParams(payment), transaction);
        }

        /// <summary>
        /// Loads every member payment of the group, cancelled ones included. Rows are ordered by Id
        /// and locked with FOR UPDATE until the transaction ends.
        /// </summary>
        private static async Task<List<CustomerPaymentMaster>> LoadCustomerPaymentsAsync(
            System.Data.IDbConnection cn, System.Data.IDbTransaction transaction, int groupReceiptId)
        {
            return (await cn.QueryAsync<CustomerPaymentMaster>(
                "SELECT * FROM `TblCustomerPaymentMaster` WHERE `GroupReceiptId` = @Id ORDER BY `Id` FOR UPDATE;",
                new { Id = groupReceiptId }, transaction)).ToList();
        }

        /// <summary>
        /// Returns one more than the highest numeric suffix among member vouchers that start with
        /// the group number and a slash. Example: group GR-7 with GR-7/1 and GR-7/3 gives 4. A
        /// voucher without the prefix, or with a non-numeric tail, counts as 0, and no payments
        /// gives 1.
        /// </summary>
        private static int NextSuffix(IEnumerable<CustomerPaymentMaster> payments, string groupFullVchNo)
        {
            string prefix = groupFullVchNo + "/";
            return payments.Select(p => int.TryParse(p.FullVchNo.StartsWith(prefix) ? p.FullVchNo.Substring(prefix.Length) : "", out int n) ? n : 0)
                           .DefaultIfEmpty(0).Max() + 1;
        }

        /// <summary>
        /// One group receipt = one balanced journal. The receivable is credited against each
        /// customer while the deposit account gets a single debit, net of bank charges.
        /// </summary>
        private async Task PostGroupJournalAsync(System.Data.IDbConnection cn, System.Data.IDbTransaction transaction,
            GroupReceiptMaster model, List<CustomerPaymentMaster> payments, Dictionary<int, decimal> gainLossByCustomer)
        {
            // Relies on the preference field loaded by ValidateGroupAsync earlier in the same
            // call.
            if (!preference.AccIdReceivable.HasValue)
                throw new InvalidOperationException("Default Accounts Receivable account is not configured in Preferences.");

            int accRec = preference.AccIdReceivable.Value;
            var entries = new List<JournalEntry>();
            decimal total = 0;

            // Every line shares the receipt date, the branch and the group reference. clientId
            // ties AR and related lines to a customer and is null for the deposit and charge
            // lines.
            JournalEntry Line(int accId, decimal dr, decimal cr, string narration, int? clientId) => new()
            {
                TranDate = model.VchDateTime,
                AccId = accId,
                DrAmount = dr,
                CrAmount = cr,
                RefType = RefType,
                RefTrId = model.Id,
                Narration = narration,
                BranchId = model.BranchId,
                ClientId = clientId
            };

            foreach (var payment in payments)
            {
                // Amounts are converted to base currency at the group's rate and rounded to 4
                // places.
                decimal baseAmount = Math.Round(payment.AmountReceived * model.ExchangeRate, 4);
                decimal wobBase = Math.Round(payment.WriteOffAmount * model.ExchangeRate, 4);
                decimal excBase = ExcessIncomeBase(payment);
                total += baseAmount;

                // AR is credited with the cash received plus the write-off, less any excess taken
                // as income, since that excess is credited to the income account instead. Example
                // at rate 1: received 950 with a write-off of 50 and no excess gives an AR credit
                // of 1,000 and a write-off debit of 50.
                entries.Add(Line(accRec, 0,
                    baseAmount + wobBase - excBase,
                    "Group payment " + model.FullVchNo + " - AR", payment.CustomerId));
                // ValidateGroupAsync checks that this account is set whenever ExcessToIncome is
                // true.
                if (excBase > 0)
                    entries.Add(Line(preference.AccIdExcessPaymentIncome!.Value, 0, excBase,
                        "Excess payment taken as income - " + model.FullVchNo, payment.CustomerId));
                // ValidateGroupAsync fills WriteOffAccId whenever the group has a write-off.
                if (wobBase > 0)
                    entries.Add(Line(model.WriteOffAccId!.Value, wobBase, 0,
                        "Write-off / settlement discount - " + model.FullVchNo, payment.CustomerId));

                decimal gainLoss = gainLossByCustomer.GetValueOrDefault(payment.CustomerId);
                // Differences of 0.001 or less are ignored. A gain debits AR and credits the
                // gain/loss account. A loss does the reverse with the amount negated, so both
                // sides stay positive.
                if (Math.Abs(gainLoss) > 0.001m)
                {
                    if (preference.AccIdRealizedExchangeGainLoss == null)
                        throw new InvalidOperationException("A currency rate difference was detected but the Realized Exchange Gain/Loss account is not configured in Preferences.");

                    int accGainLoss = preference.AccIdRealizedExchangeGainLoss.Value;
                    if (gainLoss > 0)
                    {
                        entries.Add(Line(accRec, gainLoss, 0, "Realized exchange gain - " + model.FullVchNo, payment.CustomerId));
                        entries.Add(Line(accGainLoss, 0, gainLoss, "Realized exchange gain - " + model.FullVchNo, payment.CustomerId));
                    }
                    else
                    {
                        entries.Add(Line(accGainLoss, -gainLoss, 0, "Realized exchange loss - " + model.FullVchNo, payment.CustomerId));
                        entries.Add(Line(accRec, 0, -gainLoss, "Realized exchange loss - " + model.FullVchNo, payment.CustomerId));
                    }
                }
            }

            // The deposit account takes one debit for all members, net of bank charges, inserted
            // first, with the charge debit second. Debits then equal credits. Example: total 950,
            // write-off 50 and charges 10 give deposit 940 + charges 10 + write-off 50 = AR credit
            // 1,000. Excess income credits match the amounts removed from AR, and gain/loss lines
            // come in matching pairs.
            decimal chargesBase = Math.Round(model.BankCharges * model.ExchangeRate, 4);
            entries.Insert(0, Line(model.DepositAccId, total - chargesBase, 0, "Group payment " + model.FullVchNo, null));
            if (chargesBase > 0)
                entries.Insert(1, Line(model.BankChargesAccId!.Value, chargesBase, 0, "Bank charges - " + model.FullVchNo, null));

            await PostJournalEntriesAsync1(cn, transaction, entries);
        }

        /// <summary>
        /// A change is blocked when any member payment is in an active bank deposit, the group's
        /// journal is part of a completed reconciliation, or excess credit from it was already used.
        /// </summary>
        private async Task EnsureGroupChangeAllowedAsync(
            System.Data.IDbConnection cn, System.Data.IDbTransaction transaction,
            GroupReceiptMaster existing, List<CustomerPaymentMaster> payments, string verb)
        {
            // A 0 is added when there are no member payments, so every IN list below has at least
            // one value.
            var paymentIds = payments.Select(p => p.Id).DefaultIfEmpty(0).ToList();

            SqlQuery = @"
SELECT bd.`FullVchNo` FROM `TblBankDepositDetail` bdd
INNER JOIN `TblBankDeposit` bd ON bdd.`DepositId` = bd.`Id`
WHERE bdd.`CustomerPaymentId` IN @Ids AND bd.`Status` <> @DepositCancelled
LIMIT 1;";
            // A deposit blocks only if it is not cancelled itself; the first match is named in the
            // message.
            var depositVch = await cn.ExecuteScalarAsync<string?>(SqlQuery,
                new { Ids = paymentIds, DepositCancelled = (int)BankDepositStatus.Cancelled }, transaction);
            if (depositVch != null)
                throw new InvalidOperationException($"This group payment is included in bank deposit {depositVch} and cannot be {verb}. Cancel the deposit first.");

            SqlQuery = @"
SELECT COUNT(*) FROM `TblJournalEntry`
WHERE `RefType` = @RefType AND `RefTrId` = @Id AND `ReconciliationId` IS NOT NULL;";
            // Looks only at the group's own journal entries, found by RefType and group id.
            if (await cn.ExecuteScalarAsync<int>(SqlQuery, new { RefType, Id = existing.Id }, transaction) > 0)
                throw new InvalidOperationException("This group payment is part of a completed bank reconciliation and cannot be " + verb + ".");

            // Amount minus RemainingAmount is the part of each credit already consumed. The member
            // payments' credit rows are locked, so the result holds until commit.
            SqlQuery = @"
SELECT COALESCE(SUM(`Amount` - `RemainingAmount`), 0) FROM `TblCustomerCredit`
WHERE `SourceType` = @SourceType AND `SourceTrId` IN @Ids FOR UPDATE;";
            if (await cn.ExecuteScalarAsync<decimal>(SqlQuery, new { SourceType = (int)CreditSourceType.Payment, Ids = paymentIds }, transaction) > 0)
                throw new InvalidOperationException("The excess credit from this group payment has already been used, so it cannot be " + verb + ". Cancel the documents that used it first.");
        }

        /// <summary>Every member of the group receipt must belong to the chosen client group, and
        /// the excess customer too.</summary>
        private static async Task EnsureCustomersInGroupAsync(System.Data.IDbConnection cn, System.Data.IDbTransaction transaction,
            GroupReceiptMaster model, IEnumerable<int> alreadyOnReceipt)
        {
            // Only lines with a positive amount count, as in BuildCustomerPayments.
            var customerIds = model.Lines.Where(l => l.PayAmount > 0).Select(l => l.CustomerId).ToList();
            if (model.ExcessCustomerId.HasValue) customerIds.Add(model.ExcessCustomerId.Value);
            // Customers already on the receipt are exempt. When none are left, the query is
            // skipped.
            customerIds = customerIds.Distinct().Except(alreadyOnReceipt).ToList();
            if (!customerIds.Any()) return;

            var customers = (await cn.QueryAsync<(int Id, string ClientName, int? ClientGroupId)>(
                "SELECT `Id`, `ClientName`, `ClientGroupId` FROM `TblClient` WHERE `Id` IN @Ids;",
                new { Ids = customerIds }, transaction)).ToList();
            // The ids are distinct, so fewer rows than ids means at least one customer row is
            // gone.
            if (customers.Count != customerIds.Count)
                throw new InvalidOperationException("One of the selected customers no longer exists.");
            // FirstOrDefault on a value tuple returns the default tuple with Id 0 when nothing
            // matches, hence the Id > 0 test. A customer with no group (null) counts as an
            // outsider.
            var outsider = customers.FirstOrDefault(c => c.ClientGroupId != model.ClientGroupId);
            if (outsider.Id > 0)
                throw new InvalidOperationException(outsider.ClientName + " is not a member of the selected client group.");
        }

        /// <summary>
        /// Shared header and line validation; derives the adjusted, write-off and excess amounts.
        /// </summary>
        private async Task ValidateGroupAsync(GroupReceiptMaster model)
        {
            // Loads preferences into the shared field that the posting code reads later in the
            // same call.
            preference = await GetPreferencesAsync() ?? throw new Exception("Failed to fetch preference");

            // A blank reference or drawer bank becomes null. Other values are trimmed before the
            // length checks.
            model.RefNo = string.IsNullOrWhiteSpace(model.RefNo) ? null : model.RefNo.Trim();
            model.DrawerBank = string.IsNullOrWhiteSpace(model.DrawerBank) ? null : model.DrawerBank.Trim();
            if (model.RefNo?.Length > 100) throw new InvalidOperationException("Reference No. cannot be longer than 100 characters.");
            if (model.DrawerBank?.Length > 150) throw new InvalidOperationException("Drawer bank cannot be longer than 150 characters.");

            if (model.ClientGroupId <= 0) throw new InvalidOperationException("Client group is required.");
            if (model.BranchId <= 0) throw new InvalidOperationException("Branch is required.");
            if (model.CurrencyId <= 0) throw new InvalidOperationException("Currency is required.");
            if (model.ExchangeRate <= 0) throw new InvalidOperationException("Exchange rate must be greater than zero.");
            if (model.PayModeId <= 0) throw new InvalidOperationException("Payment mode is required.");
            if (model.DepositAccId <= 0) throw new InvalidOperationException("Deposit account is required.");
            if (model.AmountReceived <= 0) throw new InvalidOperationException("Amount received must be greater than zero.");

            // Checked on every line, including zero-amount ones.
            if (model.Lines.Any(l => l.PayAmount < 0 || l.WriteOffAmount < 0))
                throw new InvalidOperationException("Amounts cannot be negative.");
            if (model.Lines.Any(l => l.WriteOffAmount > l.PayAmount))
                throw new InvalidOperationException("Write-off on an invoice cannot exceed the amount settled on it.");

            // From here on, only lines with a positive amount count.
            var lines = model.Lines.Where(l => l.PayAmount > 0).ToList();
            if (!lines.Any()) throw new InvalidOperationException("Enter an amount against at least one invoice.");
            if (lines.Any(l => l.CustomerId <= 0)) throw new InvalidOperationException("Every invoice line must have its customer.");

            // The test is true when both ids are null or both are set, so each line must name
            // exactly one target.
            if (lines.Any(l => (l.InvoiceId == null) == (l.OpeningBalanceId == null)))
                throw new InvalidOperationException("Each allocation must point to exactly one invoice or opening balance.");

            // Duplicates are found on the (invoice, opening balance) pair.
            if (lines.GroupBy(l => new { l.InvoiceId, l.OpeningBalanceId }).Any(g => g.Count() > 1))
                throw new InvalidOperationException("The same invoice is allocated more than once.");

            // Example: received 1,000 with lines of 600 (20 written off) and 400 gives adjusted
            // 1,000, write-off 20 and excess 1,000 − 980 = 20. With 950 received the excess would
            // be −30, and the receipt is rejected.
            model.AmountAdjusted = lines.Sum(l => l.PayAmount);
            model.WriteOffAmount = lines.Sum(l => l.WriteOffAmount);
            model.ExcessAmount = model.AmountReceived - (model.AmountAdjusted - model.WriteOffAmount);
            if (model.ExcessAmount < 0)
                throw new InvalidOperationException("Allocated amount cannot exceed the amount received plus write-off.");

            if (model.ExcessAmount > 0)
            {
                // Without a chosen excess customer, the customer of the first positive line
                // receives the excess.
                model.ExcessCustomerId = model.ExcessCustomerId is > 0 ? model.ExcessCustomerId : lines[0].CustomerId;
                if (model.ExcessToIncome && preference.AccIdExcessPaymentIncome == null)
                    throw new InvalidOperationException("Set the Excess Payment Income account in Preferences to record the excess as income.");
            }
            else
            {
                // With no excess, any excess choice from the caller is cleared so it is not
                // stored.
                model.ExcessCustomerId = null;
                model.ExcessToIncome = false;
            }

            // Charges may run from 0 up to the full amount received. A positive charge needs an
            // account, and a zero charge clears it.
            if (model.BankCharges < 0) throw new InvalidOperationException("Bank charges cannot be negative.");
            if (model.BankCharges > model.AmountReceived) throw new InvalidOperationException("Bank charges cannot exceed the amount received.");
            if (model.BankCharges > 0 && (model.BankChargesAccId ?? 0) <= 0)
                throw new InvalidOperationException("Select the bank charges account.");
            if (model.BankCharges == 0) model.BankChargesAccId = null;

            // A write-off without an account falls back to the Discount Allowed account from
            // preferences and fails when that is not set. With no write-off, the account is
            // cleared.
            if (model.WriteOffAmount > 0 && (model.WriteOffAccId ?? 0) <= 0)
            {
                model.WriteOffAccId = preference.AccIdDiscountAllowed
                    ?? throw new InvalidOperationException("Select the write-off account (no Discount Allowed account is configured in Preferences).");
            }
            if (model.WriteOffAmount == 0) model.WriteOffAccId = null;
        }

        #endregion
    }
}
