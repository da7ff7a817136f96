/*
 * Stores and reads post delivery notes. Each note is a master row tied to a source invoice, plus
 * detail lines that draw quantity from that invoice's lines. Add, update and cancel each check a
 * user right first, then work on one connection inside one transaction, rolling back and
 * rethrowing on any error. Before add or update writes anything, every positive-quantity line is
 * checked so that delivered totals across non-cancelled notes never exceed the invoice line
 * quantity. Lines with zero or negative quantity are never stored. Reads join customer, branch,
 * invoice, item and unit names onto the stored rows.
 */
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models;
using FiscalApp.Models.TransModels.SalesModels;
using FiscalApp.Models.UiModels;
using Dapper;

namespace FiscalApp.Lib.Repositories.TransactionRep
{
    /// <summary>
    /// Only add, update, fetch by id, fetch by invoice and cancel are implemented; the last four
    /// interface members throw NotSupportedException.
    /// </summary>
    public class PostDeliveryNoteRepository : TransactionRepoBase, IPostDeliveryNoteRepository, ITransactionRepository<PostDeliveryNoteMaster>
    {
        public PostDeliveryNoteRepository(ITenantContext tenantContext) : base(tenantContext) { }

        /// <summary>
        /// Runs before any connection is opened, so a bad model fails without touching the
        /// database; one positive-quantity line is enough to pass, and the other lines are filtered
        /// out later rather than rejected here.
        /// </summary>
        private static void Validate(PostDeliveryNoteMaster model)
        {
            if (model.SourceInvoiceId <= 0)
                throw new InvalidOperationException("Source invoice is required.");
            if (model.CustomerId <= 0)
                throw new InvalidOperationException("Customer is required.");
            if (model.BranchId <= 0)
                throw new InvalidOperationException("Branch is required.");
            if (model.Details == null || !model.Details.Any(d => d.Qty > 0))
                throw new InvalidOperationException("At least one line with a quantity is required.");
        }

        /// <summary>
        /// Ensures that each non-zero detail line doesn't exceed the remaining source invoice line
        /// (TblInvoiceDetail.Qty minus the sum of non-cancelled PDN lines against it).
        /// </summary>
        private async Task ValidateAgainstInvoiceQtyAsync(System.Data.IDbConnection cn, System.Data.IDbTransaction? transaction, PostDeliveryNoteMaster model, int? excludeSelfId)
        {
            // Read as decimal? in the loop so a missing invoice line comes back null and is
            // reported, rather than being read as zero.
            const string invoiceQtySql = "SELECT `Qty` FROM `TblInvoiceDetail` WHERE `Id` = @Id;";
            // The join to the master skips lines of cancelled notes, and COALESCE turns an invoice
            // line with no deliveries yet into 0 instead of NULL. A null ExcludeSelfId counts
            // every note, while an id leaves out that note's stored lines, which the in-memory
            // model replaces during an update.
            const string pdnSumSql = @"
SELECT COALESCE(SUM(d.`Qty`), 0)
FROM `TblPostDeliveryNoteDetail` d
INNER JOIN `TblPostDeliveryNoteMaster` m ON d.`PostDeliveryNoteId` = m.`Id`
WHERE d.`SourceInvoiceDetailId` = @SourceInvoiceDetailId AND m.`Status` <> @Cancelled
  AND (@ExcludeSelfId IS NULL OR m.`Id` <> @ExcludeSelfId);";

            foreach (var line in model.Details.Where(d => d.Qty > 0))
            {
                var invoiceQty = await cn.ExecuteScalarAsync<decimal?>(new CommandDefinition(
                    invoiceQtySql,
                    new { Id = line.SourceInvoiceDetailId },
                    transaction: transaction));
                if (invoiceQty == null)
                    throw new InvalidOperationException($"Source invoice line {line.SourceInvoiceDetailId} not found.");

                var alreadyDelivered = await cn.ExecuteScalarAsync<decimal>(new CommandDefinition(
                    pdnSumSql,
                    new { SourceInvoiceDetailId = line.SourceInvoiceDetailId, Cancelled = (int)PostDeliveryNoteStatus.Cancelled, ExcludeSelfId = excludeSelfId },
                    transaction: transaction));

                // Sums every line of this note pointing at the same invoice line, so splitting one
                // invoice line across several note lines cannot slip past the limit; each of those
                // lines repeats the same check.
                var inThisNote = model.Details
                    .Where(d => d.Qty > 0 && d.SourceInvoiceDetailId == line.SourceInvoiceDetailId)
                    .Sum(d => d.Qty);

                // Example: invoice line Qty 10, other active notes already deliver 6, and this
                // note has lines of 3 and 2 against it; 6 + 5 = 11 exceeds 10, so it throws,
                // reporting 10 - 6 = 4 remaining.
                if (alreadyDelivered + inThisNote > invoiceQty.Value)
                {
                    var remaining = invoiceQty.Value - alreadyDelivered;
                    throw new InvalidOperationException(
                        $"Cannot deliver {line.Qty:N2} of '{line.ItemName}' — only {remaining:N2} remaining against the source invoice line.");
                }
            }
        }

        public async Task<bool> AddAsync(PostDeliveryNoteMaster model)
        {
            // The right check and model validation both happen before a connection is opened.
            await EnsureCreateRightAsync(model.UserIdAdd, AppActivity.PostDeliveryNotes, "post delivery notes");
            Validate(model);

            using var cn = DapperConnection();
            // The connection is opened only if closed, because BeginTransaction needs an open
            // connection.
            if (cn.State == System.Data.ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                // The quantity check runs on the same transaction that the inserts use.
                await ValidateAgainstInvoiceQtyAsync(cn, transaction, model, excludeSelfId: null);

                // The type id must be set before voucher numbering, which takes it as an argument.
                model.VchTypeId = 43;
                var (voucherNo, fullVchNo) = await AssignVoucherNoAsync(cn, transaction, model.VchTypeId, "TblPostDeliveryNoteMaster", "VchNo");
                model.VchNo = voucherNo;
                model.FullVchNo = fullVchNo;
                // Any incoming status is overwritten, so a newly added note always starts Active.
                model.Status = PostDeliveryNoteStatus.Active;

                SqlQuery = @"
INSERT INTO `TblPostDeliveryNoteMaster`
(`VchTypeId`, `VchNo`, `FullVchNo`, `VchDateTime`, `BranchId`, `ProjectId`, `RefNumber`, `Note`, `CurrencyId`, `ExchangeRate`,
 `CustomFieldData`, `CustomerId`, `SalesManId`, `SourceInvoiceId`, `Status`, `UserIdAdd`)
VALUES
(@VchTypeId, @VchNo, @FullVchNo, @VchDateTime, @BranchId, @ProjectId, @RefNumber, @Note, @CurrencyId, @ExchangeRate,
 @CustomFieldData, @CustomerId, @SalesManId, @SourceInvoiceId, @Status, @UserIdAdd);
SELECT LAST_INSERT_ID();";

                // LAST_INSERT_ID in the same batch returns the new master id as the scalar; Status
                // is sent as its int value.
                var newId = await cn.ExecuteScalarAsync<int>(SqlQuery, new
                {
                    model.VchTypeId,
                    model.VchNo,
                    model.FullVchNo,
                    model.VchDateTime,
                    model.BranchId,
                    model.ProjectId,
                    model.RefNumber,
                    model.Note,
                    model.CurrencyId,
                    model.ExchangeRate,
                    model.CustomFieldData,
                    model.CustomerId,
                    model.SalesManId,
                    model.SourceInvoiceId,
                    Status = (int)model.Status,
                    model.UserIdAdd
                }, transaction);

                // Writing the id back lets the caller see the new note's id after the call.
                model.Id = newId;
                // Line numbers restart at 1 and count only stored lines; for incoming quantities
                // 5, 0, 2 the first and third lines get LineNo 1 and 2.
                int lineNo = 1;
                foreach (var line in model.Details.Where(d => d.Qty > 0))
                {
                    line.PostDeliveryNoteId = newId;
                    line.LineNo = lineNo++;

                    SqlQuery = @"
INSERT INTO `TblPostDeliveryNoteDetail`
(`PostDeliveryNoteId`, `LineNo`, `ItemId`, `Description`, `UnitId`, `Qty`, `SourceInvoiceDetailId`)
VALUES
(@PostDeliveryNoteId, @LineNo, @ItemId, @Description, @UnitId, @Qty, @SourceInvoiceDetailId);";

                    // The detail object itself is the parameter source, so Dapper binds its
                    // properties by name.
                    await cn.ExecuteAsync(SqlQuery, line, transaction);
                }

                // Two log entries are written, one against the source invoice and one against the
                // new note, so both histories show the creation.
                await ActivityLogHelper.LogAsync(cn, transaction, "Invoice", model.SourceInvoiceId, "PostDeliveryNoteCreated", $"Post Delivery Note {model.FullVchNo} created.", model.UserIdAdd);
                await ActivityLogHelper.LogAsync(cn, transaction, "PostDeliveryNote", newId, "Created", $"Post Delivery Note {model.FullVchNo} created.", model.UserIdAdd);

                transaction.Commit();
                return newId > 0;
            }
            catch (Exception ex)
            {
                // The transaction is rolled back, then a new exception keeps the original message
                // and carries the original as its inner exception.
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
        }

        public async Task<bool> UpdateAsync(PostDeliveryNoteMaster model)
        {
            // The modify-right check receives the table and note id, unlike the create check.
            await EnsureModifyRightAsync(model.UserIdModify, AppActivity.PostDeliveryNotes, "TblPostDeliveryNoteMaster", model.Id, "post delivery note", true);
            Validate(model);

            using var cn = DapperConnection();
            if (cn.State == System.Data.ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                // The draft flag is read before any row changes, so it reflects the stored state
                // prior to this update.
                var wasDraft = await ActivityLogHelper.IsStoredDraftAsync(cn, transaction, "TblPostDeliveryNoteMaster", model.Id);

                // Passing the note's own id stops its currently stored lines from being counted on
                // top of the incoming ones.
                await ValidateAgainstInvoiceQtyAsync(cn, transaction, model, excludeSelfId: model.Id);

                // Only these header fields change here; customer, source invoice, currency,
                // voucher number and status keep their stored values.
                SqlQuery = @"
UPDATE `TblPostDeliveryNoteMaster` SET
    `VchDateTime` = @VchDateTime, `BranchId` = @BranchId, `ProjectId` = @ProjectId, `RefNumber` = @RefNumber,
    `Note` = @Note, `CustomFieldData` = @CustomFieldData, `UserIdModify` = @UserIdModify
WHERE `Id` = @Id;";

                var rows = await cn.ExecuteAsync(SqlQuery, new
                {
                    model.VchDateTime,
                    model.BranchId,
                    model.ProjectId,
                    model.RefNumber,
                    model.Note,
                    model.CustomFieldData,
                    model.UserIdModify,
                    model.Id
                }, transaction);

                // Lines: substitute-by-Id.
                SqlQuery = "SELECT `Id` FROM `TblPostDeliveryNoteDetail` WHERE `PostDeliveryNoteId` = @Id;";
                var existingIds = (await cn.QueryAsync<int>(SqlQuery, new { Id = model.Id }, transaction)).ToHashSet();
                // Incoming lines with Qty <= 0 are left out of this set, so an existing line sent
                // with zero quantity is deleted along with any stored line whose id was not sent.
                var currentIds = model.Details.Where(d => d.Id > 0 && d.Qty > 0).Select(d => d.Id).ToHashSet();

                var toDelete = existingIds.Except(currentIds).ToList();
                if (toDelete.Any())
                {
                    SqlQuery = "DELETE FROM `TblPostDeliveryNoteDetail` WHERE `Id` IN @Ids;";
                    await cn.ExecuteAsync(SqlQuery, new { Ids = toDelete }, transaction);
                }

                int lineNo = 1;
                foreach (var line in model.Details.Where(d => d.Qty > 0))
                {
                    line.PostDeliveryNoteId = model.Id;
                    line.LineNo = lineNo++;

                    // A line with a positive id that does not belong to this note is inserted as a
                    // new row rather than updating another note's line.
                    if (line.Id > 0 && existingIds.Contains(line.Id))
                    {
                        SqlQuery = @"
UPDATE `TblPostDeliveryNoteDetail` SET
    `LineNo` = @LineNo, `ItemId` = @ItemId, `Description` = @Description, `UnitId` = @UnitId,
    `Qty` = @Qty, `SourceInvoiceDetailId` = @SourceInvoiceDetailId
WHERE `Id` = @Id;";
                        await cn.ExecuteAsync(SqlQuery, line, transaction);
                    }
                    else
                    {
                        SqlQuery = @"
INSERT INTO `TblPostDeliveryNoteDetail`
(`PostDeliveryNoteId`, `LineNo`, `ItemId`, `Description`, `UnitId`, `Qty`, `SourceInvoiceDetailId`)
VALUES
(@PostDeliveryNoteId, @LineNo, @ItemId, @Description, @UnitId, @Qty, @SourceInvoiceDetailId);";
                        await cn.ExecuteAsync(SqlQuery, line, transaction);
                    }
                }

                // The draft-to-saved entry is written only when the stored row was a draft and the
                // incoming status is not Draft; otherwise an ordinary modification entry is
                // logged.
                if (wasDraft && model.Status != PostDeliveryNoteStatus.Draft)
                    await ActivityLogHelper.LogCreatedFromDraftAsync(cn, transaction, "PostDeliveryNote", model.Id, $"Post Delivery Note {model.FullVchNo}", model.UserIdModify.GetValueOrDefault());
                else
                    await ActivityLogHelper.LogAsync(cn, transaction, "PostDeliveryNote", model.Id, "Modified", $"Post Delivery Note {model.FullVchNo} was modified.", model.UserIdModify.GetValueOrDefault());

                transaction.Commit();
                // The result reflects the header update only; line changes do not affect it.
                return rows > 0;
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
        }

        public async Task<PostDeliveryNoteMaster?> GetByIdAsync(int id)
        {
            SqlQuery = @"
SELECT pdn.*, c.`ClientName` AS CustomerName, c.`ClientCode` AS CustomerCode,
       b.`Name` AS BranchName, inv.`FullVchNo` AS SourceInvoiceFullVchNo
FROM `TblPostDeliveryNoteMaster` pdn
INNER JOIN `TblClient` c ON pdn.`CustomerId` = c.`Id`
INNER JOIN `TblBranch` b ON pdn.`BranchId` = b.`Id`
INNER JOIN `TblInvoiceMaster` inv ON pdn.`SourceInvoiceId` = inv.`Id`
WHERE pdn.`Id` = @Id;";

            // Because all three joins are inner joins, a note whose customer, branch or invoice
            // row is missing comes back as null.
            var master = await GetDataSingleAsync<PostDeliveryNoteMaster>(SqlQuery, new { Id = id });
            if (master == null) return null;

            // The inner join on item drops lines whose item row is missing, while the left join on
            // units keeps lines without a unit and leaves UnitCode null.
            SqlQuery = @"
SELECT d.*, i.`ItemName`, i.`ItemCode`, u.`Code` AS UnitCode
FROM `TblPostDeliveryNoteDetail` d
INNER JOIN `TblItem` i ON d.`ItemId` = i.`ItemId`
LEFT JOIN `TblUnits` u ON d.`UnitId` = u.`Id`
WHERE d.`PostDeliveryNoteId` = @Id
ORDER BY d.`LineNo` ASC;";

            master.Details = (await GetDataListAsync<PostDeliveryNoteDetail>(SqlQuery, new { Id = id })).ToList();
            return master;
        }

        public async Task<IEnumerable<PostDeliveryNoteMaster>> GetForInvoiceAsync(int invoiceId)
        {
            // Ids come newest first by voucher date.
            SqlQuery = "SELECT `Id` FROM `TblPostDeliveryNoteMaster` WHERE `SourceInvoiceId` = @InvoiceId ORDER BY `VchDateTime` DESC;";
            var ids = await GetDataListAsync<int>(SqlQuery, new { InvoiceId = invoiceId });

            var results = new List<PostDeliveryNoteMaster>();
            // Each note is loaded in full through GetByIdAsync, which takes two queries per note;
            // notes that come back null are skipped.
            foreach (var id in ids)
            {
                var m = await GetByIdAsync(id);
                if (m != null) results.Add(m);
            }
            return results;
        }

        public async Task<bool> CancelAsync(int id, string reason, int userId)
        {
            await EnsureCancelRightAsync(userId, AppActivity.PostDeliveryNotes, "post delivery notes");

            using var cn = DapperConnection();
            if (cn.State == System.Data.ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                SqlQuery = "SELECT * FROM `TblPostDeliveryNoteMaster` WHERE `Id` = @Id;";
                // The note is re-read inside the transaction so the status check sees the current
                // stored row.
                var current = await cn.QuerySingleOrDefaultAsync<PostDeliveryNoteMaster>(SqlQuery, new { Id = id }, transaction);
                if (current == null) throw new InvalidOperationException("Post Delivery Note not found.");
                // Cancelling twice is rejected; once a note is Cancelled,
                // ValidateAgainstInvoiceQtyAsync no longer counts its lines, which frees that
                // quantity on the invoice lines.
                if (current.Status == PostDeliveryNoteStatus.Cancelled) throw new InvalidOperationException("Already cancelled.");

                SqlQuery = @"
UPDATE `TblPostDeliveryNoteMaster` SET `Status` = @Status, `CancelReason` = @Reason, `UserIdModify` = @UserId
WHERE `Id` = @Id;";

                // Only the status, reason and modifying user change; the detail rows are kept.
                var rows = await cn.ExecuteAsync(SqlQuery, new { Status = (int)PostDeliveryNoteStatus.Cancelled, Reason = reason, UserId = userId, Id = id }, transaction);

                await ActivityLogHelper.LogAsync(cn, transaction, "PostDeliveryNote", id, "Cancelled", $"Cancelled. Reason: {reason}", userId);

                transaction.Commit();
                return rows > 0;
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// These interface members are not supported for this document type and throw when called.
        /// </summary>
        public Task<IEnumerable<PostDeliveryNoteMaster>> GetAllAsync() => throw new NotSupportedException();
        public Task<IEnumerable<PostDeliveryNoteMaster>> GetAllByClientAsync(int ClientId) => throw new NotSupportedException();
        public Task<bool> ValidateAndOptimizeModelAsync(PostDeliveryNoteMaster model) => throw new NotSupportedException();
        public Task<IEnumerable<PostDeliveryNoteMaster>> GetFiltered(TransactionListFilter filter, List<int> accessibleBranchIds) => throw new NotSupportedException();
    }
}
