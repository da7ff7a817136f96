/*
 * Keeps a register of documents employees have left with HR, together with the trail of hand-overs
 * for each one, stored in MySQL tables read through Dapper and exported to Excel with ClosedXML. A
 * custody row holds the current Status and ExpectedReturnDate, and TblDocumentCustodyMovement
 * holds the history. SaveAsync writes a new row with its first movement, AddMovementAsync appends
 * a movement and moves the status, and UndoLastMovementAsync deletes the newest movement and
 * rebuilds the status from the one before it. Lists and single lookups only show employees whose
 * HR branch is null or in the caller's branch list. Save, hand-over, undo and delete each run
 * their writes in one transaction, and hand-over and undo lock the custody row with FOR UPDATE
 * before reading its status.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ClosedXML.Excel;
using Dapper;
using FiscalApp.Models;
using FiscalApp.Models.DocumentModels;
using FiscalApp.Models.HrModels;

namespace FiscalApp.Lib.Repositories.DocumentRepo
{
    // HR document custody - employee file documents (passport, ID, labour card) and any document the employee
    // leaves with the HR department, with a recorded back-and-forth. Access runs through
    // HR Documents > view / change / delete, hand-over through HR Documents > change, each limited to the
    // branches the user is allowed.
    public class DocumentCustodyRepository : Repositories.MasterRep.MasterBase, IDocumentCustodyRepository
    {
        // One row per document; the document / description is resolved in SQL (the HR file document is the name;
        // the document record, where one is linked, supplies its type and number).
        private const string Select = @"
SELECT c.`Id`, c.`EmployeeId`, c.`DocumentRecordId`, c.`HrFileItem`, c.`Description`, c.`StorageLocation`, c.`ConsentGiven`, c.`ConsentDate`,
       c.`Status`, c.`ExpectedReturnDate`, c.`Notes`, c.`UserIdAdd`, c.`CreatedAt`, c.`UserIdModify`, c.`UpdatedAt`,
       e.`Name` AS EmployeeName, e.`Code` AS EmployeeCode, h.`BranchId`, b.`Name` AS BranchName, h.`LeftDate` AS EmployeeLeftDate,
       t.`Name` AS DocumentTypeName, t.`RegionalName` AS DocumentTypeRegionalName,
       CASE c.`HrFileItem` WHEN 1 THEN h.`PassportNo` WHEN 2 THEN h.`IdNumber` WHEN 3 THEN h.`LabourCardNo` WHEN 4 THEN NULL ELSE r.`DocumentNo` END AS DocumentNo,
       (SELECT MIN(m.`MovementDate`) FROM `TblDocumentCustodyMovement` m WHERE m.`CustodyId` = c.`Id`) AS ReceivedDate,
       lm.`MovementDate` AS LastMovementDate, lm.`PersonName` AS LastMovementPerson, lm.`Reason` AS LastMovementReason,
       (SELECT COUNT(*) FROM `TblTransactionDocument` d WHERE d.`RefType` = 'DocumentCustody' AND d.`RefTrId` = c.`Id`) AS AttachmentCount
FROM `TblDocumentCustody` c
INNER JOIN `TblEmployee` e ON e.`Id` = c.`EmployeeId`
LEFT JOIN `TblEmployeeHr` h ON h.`EmployeeId` = c.`EmployeeId`
LEFT JOIN `TblBranch` b ON b.`Id` = h.`BranchId`
LEFT JOIN `TblDocumentRecord` r ON r.`Id` = c.`DocumentRecordId`
LEFT JOIN `TblDocumentType` t ON t.`Id` = r.`DocumentTypeId`
LEFT JOIN `TblDocumentCustodyMovement` lm ON lm.`Id` = (SELECT MAX(m2.`Id`) FROM `TblDocumentCustodyMovement` m2 WHERE m2.`CustodyId` = c.`Id`)";

        /// <summary>
        /// Starts every WHERE clause built from FilterWhere, which itself begins with AND and so
        /// needs a condition in front of it. Employees with no TblEmployeeHr row, or with a null
        /// branch, pass for every caller. With the -1 sentinel from BranchIdsOrNone, only those
        /// unbranched rows match.
        /// </summary>
        private const string BranchVisible = @"(h.`BranchId` IS NULL OR h.`BranchId` IN @BranchIds)";

        // branch, status and where the document stands, on top of who and what it is
        private const string FilterWhere = @"
  AND (@EmployeeId IS NULL OR c.`EmployeeId` = @EmployeeId)
  AND (@BranchId IS NULL OR h.`BranchId` = @BranchId)
  AND (CASE WHEN @Status IS NOT NULL THEN c.`Status` = @Status WHEN @IncludeReleased = 1 THEN 1 = 1 ELSE c.`Status` IN (1, 2) END)
  AND (@OverdueOnly = 0 OR (c.`Status` = 2 AND c.`ExpectedReturnDate` < @Today))
  AND (@Search IS NULL OR e.`Name` LIKE @Search OR e.`Code` LIKE @Search OR c.`Description` LIKE @Search
       OR c.`StorageLocation` LIKE @Search OR t.`Name` LIKE @Search OR t.`RegionalName` LIKE @Search)";

        public DocumentCustodyRepository(Repositories.MultiTenancyRep.ITenantContext tenantContext) : base(tenantContext) { }

        // a sentinel that can never match, so the branch filter hides unbranched documents from a
        // user with no branch access instead of doing nothing
        private static List<int> BranchIdsOrNone(List<int> branchIds) => branchIds.Count == 0 ? new() { -1 } : branchIds;

        private static object FilterParams(DocumentCustodyFilter f, List<int> branchIds) => new
        {
            f.EmployeeId,
            f.BranchId,
            Status = f.Status == null ? null : (int?)f.Status,
            f.IncludeReleased,
            f.OverdueOnly,
            Today = DateTime.Today,
            Search = string.IsNullOrWhiteSpace(f.Search) ? null : $"%{f.Search.Trim()}%",
            BranchIds = BranchIdsOrNone(branchIds)
        };

        /// <summary>
        /// Rows come back sorted by employee name, then status, then id, so each person's documents
        /// stay together in a stable order.
        /// </summary>
        public async Task<List<DocumentCustody>> GetListAsync(DocumentCustodyFilter filter, int userId, List<int> branchIds)
        {
            // The See right is checked before any SQL runs, so the branch filter only narrows rows
            // for a user who already holds the right.
            await EnsureRightAsync(userId, AppActivity.EmpDocuments, RightType.See, "see documents in HR custody");

            return (await GetDataListAsync<DocumentCustody>($@"{Select}
WHERE {BranchVisible} {FilterWhere}
ORDER BY e.`Name`, c.`Status`, c.`Id`;", FilterParams(filter, branchIds))).ToList();
        }

        // the same rows, counted per employee for the summary layout
        public async Task<List<DocumentCustodyEmployeeSummary>> GetSummaryAsync(DocumentCustodyFilter filter, int userId, List<int> branchIds)
        {
            // Uses the same right and wording as the plain list, so both layouts follow one access
            // rule.
            await EnsureRightAsync(userId, AppActivity.EmpDocuments, RightType.See, "see documents in HR custody");

            // the grouped counts are taken off the unfiltered row set, the status filter is then applied
            // to the counts so "show only the documents in HR custody" also means only the people with one out
            var any = new DocumentCustodyFilter { EmployeeId = filter.EmployeeId, BranchId = filter.BranchId, IncludeReleased = true, Search = filter.Search };
            // In MySQL a comparison evaluates to 1 or 0, so SUM(c.Status = 1) counts the matching
            // rows. SUM returns DECIMAL, and the CAST to SIGNED makes the totals map onto integer
            // properties. The copied filter `any` leaves out Status and OverdueOnly and sets
            // IncludeReleased, so every status is counted for each employee.
            var rows = (await GetDataListAsync<DocumentCustodyEmployeeSummary>($@"
SELECT e.`Id` AS EmployeeId, e.`Code` AS EmployeeCode, e.`Name` AS EmployeeName, b.`Name` AS BranchName, h.`LeftDate`,
       CAST(SUM(c.`Status` = 1) AS SIGNED) AS InCustody, CAST(SUM(c.`Status` = 2) AS SIGNED) AS TemporarilyOut,
       CAST(SUM(c.`Status` = 2 AND c.`ExpectedReturnDate` < @Today) AS SIGNED) AS Overdue, CAST(SUM(c.`Status` = 3) AS SIGNED) AS Released
FROM `TblDocumentCustody` c
INNER JOIN `TblEmployee` e ON e.`Id` = c.`EmployeeId`
LEFT JOIN `TblEmployeeHr` h ON h.`EmployeeId` = c.`EmployeeId`
LEFT JOIN `TblBranch` b ON b.`Id` = h.`BranchId`
LEFT JOIN `TblDocumentRecord` r ON r.`Id` = c.`DocumentRecordId`
LEFT JOIN `TblDocumentType` t ON t.`Id` = r.`DocumentTypeId`
WHERE {BranchVisible} {FilterWhere}
GROUP BY e.`Id`, e.`Code`, e.`Name`, b.`Name`, h.`LeftDate`
ORDER BY e.`Name`;", FilterParams(any, branchIds))).ToList();

            // Chooses employees after grouping, so each person keeps all four totals. OverdueOnly
            // takes precedence over Status. For example, with Status = Released, an employee with
            // 2 in custody and 1 released is kept and shows all three documents. With no status,
            // all employees are kept when IncludeReleased is set, and otherwise only those whose
            // Held count is above zero.
            return rows.Where(r => filter.OverdueOnly ? r.Overdue > 0
                : filter.Status switch
                {
                    DocumentCustodyStatus.InCustody => r.InCustody > 0,
                    DocumentCustodyStatus.TemporarilyOut => r.TemporarilyOut > 0,
                    DocumentCustodyStatus.Released => r.Released > 0,
                    _ => filter.IncludeReleased || r.Held > 0
                }).ToList();
        }

        /// <summary>
        /// Loads one document with the same derived columns as the list, then attaches its full
        /// movement trail ordered by movement Id, which is insertion order rather than
        /// MovementDate.
        /// </summary>
        public async Task<DocumentCustody> GetAsync(int id, int userId, List<int> branchIds)
        {
            await EnsureRightAsync(userId, AppActivity.EmpDocuments, RightType.See, "see documents in HR custody");

            // The branch check is part of the WHERE, so a row outside the user's branches reads
            // exactly like a missing id.
            var item = await GetDataSingleAsync<DocumentCustody>($"{Select} WHERE c.`Id` = @Id AND {BranchVisible};",
                new { Id = id, BranchIds = BranchIdsOrNone(branchIds) });
            // Null means either not found or not visible. The trail query below filters by
            // CustodyId alone, so it must only run once this visibility check has passed.
            if (item == null) return null;

            // the whole trail
            item.Movements = (await GetDataListAsync<DocumentCustodyMovement>(@"
SELECT m.*, u.`Name` AS CreatedByName
FROM `TblDocumentCustodyMovement` m LEFT JOIN `TblAppUser` u ON u.`Id` = m.`UserIdAdd`
WHERE m.`CustodyId` = @Id ORDER BY m.`Id`;", new { Id = id })).ToList();
            // The returned object carries Movements, which GetForChangeAsync callers such as
            // AddMovementAsync use to read the employee name.
            return item;
        }

        // the document must be one this user can reach, already loaded with its trail
        private async Task<DocumentCustody> GetForChangeAsync(int id, int userId, List<int> branchIds, RightType right, string action)
        {
            // Checks the specific right here (Change or Delete). GetAsync then checks See as well,
            // so a change needs both rights.
            await EnsureRightAsync(userId, AppActivity.EmpDocuments, right, action);
            // Turns the null from GetAsync into an error, so callers past this line always hold a
            // visible, existing document.
            return await GetAsync(id, userId, branchIds) ?? throw new InvalidOperationException("The document was not found.");
        }

        /// <summary>
        /// Normalises an optional text field. Blank or whitespace becomes null, and the rest is
        /// trimmed before the length check. For example, "  ab  " with max 1 is trimmed to "ab",
        /// whose length of 2 is over the limit, so it throws tooLong.
        /// </summary>
        private static string Clean(string value, int max, string tooLong)
        {
            // Trimming comes first so surrounding spaces never count against the limit.
            value = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            // The null-conditional comparison is false for null, so an empty value never throws.
            if (value?.Length > max) throw new InvalidOperationException(tooLong);
            return value;
        }

        /// <summary>
        /// An Id above zero edits an existing row and returns the same Id. Otherwise a new custody
        /// row is created with status 1 and a first movement, and its new Id is returned.
        /// </summary>
        public async Task<int> SaveAsync(DocumentCustody c, int userId, List<int> branchIds)
        {
            // The limits of 150, 100 and 500 characters apply to both edits and new rows, because
            // cleaning happens before the branch on Id.
            c.Description = Clean(c.Description, 150, "The description is too long (150 characters at most).");
            c.StorageLocation = Clean(c.StorageLocation, 100, "The storage location is too long (100 characters at most).");
            c.Notes = Clean(c.Notes, 500, "The notes are too long (500 characters at most).");
            // Consent without a date defaults to today, and any time part is dropped. Without
            // consent the date is cleared, so a stale date never stays behind after consent is
            // withdrawn.
            c.ConsentDate = c.ConsentGiven ? (c.ConsentDate ?? DateTime.Today).Date : null;

            // The edit path never changes EmployeeId, DocumentRecordId, HrFileItem or Status. The
            // identity of the document and its hand-overs can only change through a new row or the
            // movement methods.
            if (c.Id > 0)
            {
                // Loads the stored row, which also enforces the Change right and branch visibility
                // before anything is written.
                var current = await GetForChangeAsync(c.Id, userId, branchIds, RightType.Change, "change documents in HR custody");
                // What the document is comes from the stored row, because the incoming model's
                // kind fields are ignored on edit. Only a free-description document can lose its
                // identity here, by blanking its description.
                if (current.DocumentRecordId == null && current.HrFileItem == null && c.Description == null)
                    throw new InvalidOperationException("Enter what the document is.");

                // what it is and who holds the consent may be corrected - the hand-over lives on the trail
                await ExecuteAsync(@"
UPDATE `TblDocumentCustody` SET `Description` = @Description, `StorageLocation` = @StorageLocation, `ConsentGiven` = @ConsentGiven,
    `ConsentDate` = @ConsentDate, `Notes` = @Notes, `UserIdModify` = @UserId
WHERE `Id` = @Id;", new { c.Id, c.Description, c.StorageLocation, c.ConsentGiven, c.ConsentDate, c.Notes, UserId = userId });
                // ExpectedReturnDate and the trail are left untouched by an edit.
                return c.Id;
            }

            // Only new documents need the Add right. Edits returned above, after checking Change.
            await EnsureRightAsync(userId, AppActivity.EmpDocuments, RightType.Add, "receive documents into HR custody");

            // an employee this user cannot see does not exist for them
            var branches = BranchIdsOrNone(branchIds);
            // Returns the employee's name only when the employee is inside the caller's branches,
            // so an invisible employee gives the same "not found" as an unknown id. The name is
            // later used as the default "received from" person.
            string employeeName = await this.ExecuteScalarAsync<string>(@"
SELECT e.`Name` FROM `TblEmployee` e LEFT JOIN `TblEmployeeHr` h ON h.`EmployeeId` = e.`Id`
WHERE e.`Id` = @Id AND (h.`BranchId` IS NULL OR h.`BranchId` IN @BranchIds);",
                new { Id = c.EmployeeId, BranchIds = branches })
                ?? throw new InvalidOperationException("The employee was not found.");

            // exactly one of: an HR file document, an employee document on record, or a free description
            if (c.HrFileItem != null)
            {
                // Boxing the nullable yields the underlying enum value, so this rejects any number
                // outside HrFileDocument.
                if (!Enum.IsDefined(typeof(HrFileDocument), c.HrFileItem))
                    throw new InvalidOperationException("Unknown HR file document.");
                // An HR file item takes precedence, and any document record sent along with it is
                // dropped, so each row links at most one kind. The description is kept as a note
                // beside either kind.
                c.DocumentRecordId = null;
            }
            else if (c.DocumentRecordId != null)
            {
                // on the employee's file
                if (await this.ExecuteScalarAsync<int>(
                        "SELECT COUNT(*) FROM `TblDocumentRecord` WHERE `Id` = @Id AND `OwnerType` = 2 AND `EmployeeId` = @EmployeeId;",
                        new { Id = c.DocumentRecordId, c.EmployeeId }) == 0)
                    throw new InvalidOperationException("The document is not one of this employee's documents.");
            }
            else if (c.Description == null)
                throw new InvalidOperationException("Enter what the document is.");

            // one open document per kind
            if (c.HrFileItem != null || c.DocumentRecordId != null)
            {
                // Blocks a second open row (status 1 or 2) for the same HR file item or document
                // record of an employee. Released rows are not counted, so a released document can
                // be received again as a new row. Free-description documents are never checked for
                // duplicates.
                if (await this.ExecuteScalarAsync<int>(@"
SELECT COUNT(*) FROM `TblDocumentCustody`
WHERE `EmployeeId` = @EmployeeId AND `Status` IN (1, 2)
  AND ((@HrFileItem IS NOT NULL AND `HrFileItem` = @HrFileItem) OR (@DocumentRecordId IS NOT NULL AND `DocumentRecordId` = @DocumentRecordId));",
                        new { c.EmployeeId, HrFileItem = c.HrFileItem == null ? (int?)null : (int)c.HrFileItem, c.DocumentRecordId }) > 0)
                    throw new InvalidOperationException("This document is already in HR custody.");
            }

            // The received date keeps its time part when given and otherwise uses the current
            // moment. It becomes the first movement's date and so the earliest date for later
            // hand-overs.
            DateTime receivedOn = c.ReceivedOn ?? DateTime.Now;
            // Both inserts share this connection, so LAST_INSERT_ID reads the id generated by the
            // custody insert on the same session.
            using var cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();
            // Both inserts commit together, so there is never a custody row without its opening
            // movement.
            using var transaction = cn.BeginTransaction();
            try
            {
                // The insert and SELECT LAST_INSERT_ID() run as one command, which returns the new
                // Id. Status is fixed at 1, which ReceivedDate and the undo rule both rely on: the
                // oldest movement is the receipt.
                int id = await cn.ExecuteScalarAsync<int>(@"
INSERT INTO `TblDocumentCustody` (`EmployeeId`, `DocumentRecordId`, `HrFileItem`, `Description`, `StorageLocation`, `ConsentGiven`, `ConsentDate`,
    `Status`, `Notes`, `UserIdAdd`)
VALUES (@EmployeeId, @DocumentRecordId, @HrFileItem, @Description, @StorageLocation, @ConsentGiven, @ConsentDate, 1, @Notes, @UserId);
SELECT LAST_INSERT_ID();", new
                {
                    c.EmployeeId,
                    c.DocumentRecordId,
                    HrFileItem = c.HrFileItem == null ? (int?)null : (int)c.HrFileItem,
                    c.Description,
                    c.StorageLocation,
                    c.ConsentGiven,
                    c.ConsentDate,
                    c.Notes,
                    UserId = userId
                }, transaction);

                // the first movement is the employee handing it in
                await cn.ExecuteAsync(@"
INSERT INTO `TblDocumentCustodyMovement` (`CustodyId`, `MovementType`, `MovementDate`, `PersonName`, `Reason`, `UserIdAdd`)
VALUES (@Id, 1, @Date, @Person, NULL, @UserId);", new { Id = id, Date = receivedOn, Person = Clean(c.ReceivedFrom, 150, "The name is too long (150 characters at most).") ?? employeeName, UserId = userId }, transaction);

                // Reached only after both rows are written. A too-long ReceivedFrom throws inside
                // the movement step, and the catch then rolls back the custody insert as well.
                transaction.Commit();
                return id;
            }
            catch { transaction.Rollback(); throw; }
        }

        /// <summary>
        /// Records one hand-over. It validates the request, locks the custody row, checks that the
        /// move is allowed from the current status, and checks that the date is not earlier than
        /// the last movement. It then appends the movement and sets the new status and expected
        /// date in one transaction.
        /// </summary>
        public async Task AddMovementAsync(int id, DocumentCustodyMovementRequest request, int userId, List<int> branchIds)
        {
            // Rejects undefined movement numbers before any database work or right check.
            if (!Enum.IsDefined(typeof(DocumentCustodyMovementType), request.MovementType))
                throw new InvalidOperationException("Unknown hand-over.");

            // Needs the Change right and a visible document. The loaded row is used only for the
            // employee name when releasing.
            var document = await GetForChangeAsync(id, userId, branchIds, RightType.Change, "hand over documents in HR custody");
            string person = Clean(request.PersonName, 150, "The name is too long (150 characters at most).");
            string reason = Clean(request.Reason, 250, "The reason is too long (250 characters at most).");
            // A missing date means now, including the time.
            DateTime date = request.MovementDate ?? DateTime.Now;

            // nothing is sent out without knowing when it must be back, or who is taking it
            DateTime? expected = null;
            // Only a temporary withdrawal carries an expected return date. For every other
            // movement, expected stays null, and the status update below clears the row's
            // ExpectedReturnDate.
            if (request.MovementType == DocumentCustodyMovementType.TemporarilyWithdrawn)
            {
                if (request.ExpectedReturnDate == null) throw new InvalidOperationException("Enter when the document is expected back.");
                // Compares dates only. An issue on the 5th may be due back the same day, but a due
                // date on the 4th throws.
                if (request.ExpectedReturnDate.Value.Date < date.Date) throw new InvalidOperationException("The expected return date is before the issue date.");
                if (person == null) throw new InvalidOperationException("Enter who took the document.");
                expected = request.ExpectedReturnDate.Value.Date;
            }
            // A release with no person named is recorded as handed back to the employee.
            if (request.MovementType == DocumentCustodyMovementType.Released && person == null)
                person = document.EmployeeName;

            using var cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                // FOR UPDATE locks the custody row until commit, so two hand-overs on the same
                // document run one after the other and each sees the status the other left behind.
                // The status is read again here instead of being taken from the document loaded
                // earlier.
                var status = (DocumentCustodyStatus)await cn.ExecuteScalarAsync<int>(
                    "SELECT `Status` FROM `TblDocumentCustody` WHERE `Id` = @Id FOR UPDATE;", new { Id = id }, transaction);
                // DocumentCustodyText.Allowed decides which movement may follow which status. The
                // message is chosen by the requested movement type.
                if (!DocumentCustodyText.Allowed(status, request.MovementType))
                    throw new InvalidOperationException(request.MovementType switch
                    {
                        DocumentCustodyMovementType.TemporarilyWithdrawn => "Only a document in HR custody can be issued.",
                        DocumentCustodyMovementType.Returned => "Only a document that is temporarily out can be returned.",
                        DocumentCustodyMovementType.Released => "This document was already released.",
                        _ => "Only a released document can be received again."
                    });

                // the trail is chronological - no hand-over may be back-dated to before the last one
                var previous = await cn.ExecuteScalarAsync<DateTime?>(
                    "SELECT MAX(`MovementDate`) FROM `TblDocumentCustodyMovement` WHERE `CustodyId` = @Id;", new { Id = id }, transaction);
                // Compares calendar days only. With a last movement on the 10th at 15:00, a new
                // one on the 10th at 09:00 is accepted, and one on the 9th is rejected.
                if (previous != null && date.Date < previous.Value.Date)
                    throw new InvalidOperationException("The date is before the document's last hand-over.");

                // The movement row stores its own ExpectedReturnDate, which UndoLastMovementAsync
                // reads back when this becomes the last remaining withdrawal.
                await cn.ExecuteAsync(@"
INSERT INTO `TblDocumentCustodyMovement` (`CustodyId`, `MovementType`, `MovementDate`, `PersonName`, `Reason`, `ExpectedReturnDate`, `UserIdAdd`)
VALUES (@Id, @Type, @Date, @Person, @Reason, @Expected, @UserId);",
                    new { Id = id, Type = (int)request.MovementType, Date = date, Person = person, Reason = reason, Expected = expected, UserId = userId }, transaction);

                // StatusAfter maps the movement type to the resulting status. Expected is null
                // unless this is a withdrawal, so a return or release clears the due date and the
                // row drops out of the overdue queries.
                await cn.ExecuteAsync(@"UPDATE `TblDocumentCustody` SET `Status` = @Status, `ExpectedReturnDate` = @Expected, `UserIdModify` = @UserId WHERE `Id` = @Id;",
                    new { Id = id, Status = (int)DocumentCustodyText.StatusAfter(request.MovementType), Expected = expected, UserId = userId }, transaction);

                // Commits the movement and the status change together, which keeps the stored
                // Status equal to StatusAfter of the newest movement.
                transaction.Commit();
            }
            catch { transaction.Rollback(); throw; }
        }

        /// <summary>
        /// Removes the newest movement and restores the custody row's status and due date from the
        /// movement before it. The receipt can never be removed this way.
        /// </summary>
        public async Task UndoLastMovementAsync(int id, int userId, List<int> branchIds)
        {
            // Only the right and visibility matter here; the loaded document is not used.
            await GetForChangeAsync(id, userId, branchIds, RightType.Change, "change documents in HR custody");

            using var cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                // The status value is discarded. The statement is there to take the row lock
                // before the trail is read and changed.
                await cn.ExecuteScalarAsync<int>("SELECT `Status` FROM `TblDocumentCustody` WHERE `Id` = @Id FOR UPDATE;", new { Id = id }, transaction);

                // undo steps back one hand-over at a time - the status comes back from the one that is now last
                var last = (await cn.QueryAsync<DocumentCustodyMovement>(
                    "SELECT * FROM `TblDocumentCustodyMovement` WHERE `CustodyId` = @Id ORDER BY `Id` DESC LIMIT 2;", new { Id = id }, transaction)).ToList();
                // With a single movement, only the receipt is left, so the row itself has to be
                // deleted instead.
                if (last.Count < 2) throw new InvalidOperationException("There is no hand-over to undo. Delete the document instead.");

                // Newest first by Id, so last[0] is deleted and last[1] decides the state. For
                // example, with received, withdrawn due the 20th, then returned, undo deletes the
                // return, sets StatusAfter(withdrawn) and restores the 20th.
                var previous = last[1];
                await cn.ExecuteAsync("DELETE FROM `TblDocumentCustodyMovement` WHERE `Id` = @Id;", new { Id = last[0].Id }, transaction);
                await cn.ExecuteAsync(@"UPDATE `TblDocumentCustody` SET `Status` = @Status, `ExpectedReturnDate` = @Expected, `UserIdModify` = @UserId WHERE `Id` = @Id;",
                    new { Id = id, Status = (int)DocumentCustodyText.StatusAfter(previous.MovementType), Expected = previous.MovementType == DocumentCustodyMovementType.TemporarilyWithdrawn ? previous.ExpectedReturnDate : null, UserId = userId }, transaction);

                transaction.Commit();
            }
            catch { transaction.Rollback(); throw; }
        }

        /// <summary>
        /// Needs the Delete right and a visible document. Attachment rows and the custody row are
        /// removed in one transaction.
        /// </summary>
        public async Task DeleteAsync(int id, int userId, List<int> branchIds)
        {
            await GetForChangeAsync(id, userId, branchIds, RightType.Delete, "delete documents in HR custody");

            using var cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                // Attachments point to the custody row by RefType 'DocumentCustody' and RefTrId,
                // the same pair AttachmentCount counts in Select.
                await cn.ExecuteAsync("DELETE FROM `TblTransactionDocument` WHERE `RefType` = @RefType AND `RefTrId` = @Id;", new { RefType = "DocumentCustody", Id = id }, transaction);
                await cn.ExecuteAsync("DELETE FROM `TblDocumentCustody` WHERE `Id` = @Id;", new { Id = id }, transaction);
                transaction.Commit();
            }
            catch { transaction.Rollback(); throw; }
        }

        /// <summary>
        /// Builds the sheet from GetListAsync, so the export uses exactly the same right, branch
        /// limits, filters and ordering as the on-screen list.
        /// </summary>
        public async Task<PayrollFile> ExportAsync(DocumentCustodyFilter filter, int userId, List<int> branchIds)
        {
            var rows = await GetListAsync(filter, userId, branchIds);

            using var workbook = new XLWorkbook();
            var sheet = workbook.Worksheets.Add("HR Custody");

            string[] headers = { "Employee Code", "Employee", "Branch", "Document", "Number", "Description", "Stored At", "Status",
                "Received", "With / Released To", "Reason", "Expected Back", "Days Late", "Consent", "Consent Date", "Notes" };
            // ClosedXML cells are 1-based, so header i goes into column i + 1 of row 1.
            for (int i = 0; i < headers.Length; i++) sheet.Cell(1, i + 1).Value = headers[i];
            sheet.Row(1).Style.Font.Bold = true;

            int row = 2;
            foreach (var c in rows)
            {
                // The document label is the HR file item's text, otherwise the document type name,
                // otherwise the free description.
                string document = c.HrFileItem != null ? DocumentCustodyText.HrFileItemText(c.HrFileItem.Value) : (c.DocumentTypeName ?? c.Description ?? "");
                // For a document still in HR custody, the last movement is the receipt or a
                // return, so its person and reason are left blank.
                bool off = c.Status != DocumentCustodyStatus.InCustody;
                sheet.Cell(row, 1).Value = c.EmployeeCode ?? "";
                sheet.Cell(row, 2).Value = c.EmployeeName ?? "";
                sheet.Cell(row, 3).Value = c.BranchName ?? "";
                sheet.Cell(row, 4).Value = document;
                sheet.Cell(row, 5).Value = c.DocumentNo ?? "";
                sheet.Cell(row, 6).Value = c.Description ?? "";
                sheet.Cell(row, 7).Value = c.StorageLocation ?? "";
                sheet.Cell(row, 8).Value = DocumentCustodyText.StatusText(c.Status);
                // Missing dates leave the cell empty instead of writing a placeholder, so the date
                // columns contain only real dates.
                if (c.ReceivedDate != null) sheet.Cell(row, 9).Value = c.ReceivedDate.Value.Date;
                sheet.Cell(row, 10).Value = off ? (c.LastMovementPerson ?? "") : "";
                sheet.Cell(row, 11).Value = off ? (c.LastMovementReason ?? "") : "";
                if (c.ExpectedReturnDate != null) sheet.Cell(row, 12).Value = c.ExpectedReturnDate.Value.Date;
                // DaysOverdue is computed on the model and left blank when it is null.
                if (c.DaysOverdue != null) sheet.Cell(row, 13).Value = c.DaysOverdue.Value;
                sheet.Cell(row, 14).Value = c.ConsentGiven ? "Yes" : "No";
                if (c.ConsentDate != null) sheet.Cell(row, 15).Value = c.ConsentDate.Value.Date;
                sheet.Cell(row, 16).Value = c.Notes ?? "";
                row++;
            }

            // Columns 9, 12 and 15 are Received, Expected Back and Consent Date in the header
            // order above. Changing the headers means changing these numbers too.
            sheet.Columns(9, 9).Style.DateFormat.Format = "dd/MM/yyyy";
            sheet.Columns(12, 12).Style.DateFormat.Format = "dd/MM/yyyy";
            sheet.Columns(15, 15).Style.DateFormat.Format = "dd/MM/yyyy";
            // Column widths are fitted after all rows are written so they take every value into
            // account.
            sheet.Columns().AdjustToContents();

            using var stream = new MemoryStream();
            // The workbook is saved to memory and returned as base64, with today's date in
            // yyyyMMdd form in the file name.
            workbook.SaveAs(stream);
            return new PayrollFile
            {
                FileName = $"HR_Document_Custody_{DateTime.Today:yyyyMMdd}.xlsx",
                ContentBase64 = Convert.ToBase64String(stream.ToArray())
            };
        }

        // Count of overdue documents for this user, for the menu badge. Zero without HR Documents > see
        // (the employee-files privilege), rather than an authorization error on every page view.
        public async Task<int> GetOverdueCountAsync(int userId, List<int> branchIds)
        {
            // A user without the right gets 0 instead of an error, so the badge can be asked for
            // on every page.
            if (!await IsUserAuthorizeAsync(userId, AppActivity.EmpDocuments, RightType.See)) return 0;
            // Uses the same overdue rule as FilterWhere and the same branch visibility, so the
            // badge matches the list with OverdueOnly set.
            return await this.ExecuteScalarAsync<int>(@"
SELECT COUNT(*) FROM `TblDocumentCustody` c LEFT JOIN `TblEmployeeHr` h ON h.`EmployeeId` = c.`EmployeeId`
WHERE c.`Status` = 2 AND c.`ExpectedReturnDate` < @Today AND (h.`BranchId` IS NULL OR h.`BranchId` IN @BranchIds);",
                new { Today = DateTime.Today, BranchIds = BranchIdsOrNone(branchIds) });
        }

        // those still out after ExpectedReturnDate, most overdue first
        public async Task<List<DocumentCustody>> GetOverdueForMonitorAsync(List<int> branchIds) =>
            (await GetDataListAsync<DocumentCustody>($@"{Select}
WHERE c.`Status` = 2 AND c.`ExpectedReturnDate` < @Today AND (h.`BranchId` IS NULL OR h.`BranchId` IN @BranchIds)
ORDER BY c.`ExpectedReturnDate`;", new { Today = DateTime.Today, BranchIds = BranchIdsOrNone(branchIds) })).ToList();
    }
}
