/*
 * Stores expiring documents and their document types for employees, fixed assets, the company and
 * other named owners, and builds expiry lists from these records and from the expiry dates kept in
 * employee HR rows. Record reads, record writes and type changes check the user's right on the
 * activity tied to the owner type, and limit rows to the user's branches through the shared branch
 * SQL and BranchIdsOrNone. Record writes go through ValidateAsync, which normalises the fields
 * before any INSERT or UPDATE. Renewal and deletion change several rows in one transaction. The
 * expiry methods all funnel into QueryExpiryAsync, which unions the record SQL with the HR SQL and
 * then filters and shapes the rows in memory, while one settings row with Id 1 holds the email
 * alert configuration and its send state.
 */
using Dapper;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models;
using FiscalApp.Models.DocumentModels;

namespace FiscalApp.Lib.Repositories.DocumentRepo;

/// <summary>
/// Inherits from MasterBase the query helpers (GetDataListAsync, GetDataSingleAsync, ExecuteAsync,
/// ExecuteScalarAsync), DapperConnection, tenantContext and the right checks IsUserAuthorizeAsync
/// and EnsureRightAsync that this class calls.
/// </summary>
public class DocumentRecordRepository : MasterBase, IDocumentRecordRepository
{
    /// <summary>The 20-recipient limit.</summary>
    public const int MaxRecipients = 20;

    /// <summary>
    /// Passes the tenant context to MasterBase; the module flags FixedAssetsEnabled and
    /// PayrollEnabled used below are read from it.
    /// </summary>
    public DocumentRecordRepository(ITenantContext tenantContext) : base(tenantContext) { }

    /// <summary>
    /// Shared SELECT and joins for record reads, with no WHERE, so each caller appends its own; it
    /// defines the aliases r, t, e, h, a, ab, eb and b that BranchVisible refers to. OwnerName
    /// comes from the employee for owner type 2, from the asset for type 3, and from the stored
    /// text otherwise. BranchName prefers the record's own branch, then the asset's, then the
    /// employee's HR branch; ValidateAsync clears the own branch for employees and assets, so
    /// theirs comes from the joins. AttachmentCount counts TblTransactionDocument rows whose
    /// RefType string is chosen by owner type.
    /// </summary>
    private const string RecordSelect = """

        SELECT r.`Id`, r.`OwnerType`, r.`EmployeeId`, r.`FixedAssetId`, r.`BranchId`, r.`DocumentTypeId`, r.`DocumentNo`, r.`IssueDate`,
               r.`ExpiryDate`, r.`IssuedBy`, r.`AlertDays`, r.`Notes`, r.`Status`, r.`RenewedById`, r.`UserIdAdd`, r.`CreatedAt`,
               r.`UserIdModify`, r.`UpdatedAt`, t.`Name` AS DocumentTypeName, t.`RegionalName` AS DocumentTypeRegionalName, t.`DefaultAlertDays`, t.`RenewalMonths`,
               CASE r.`OwnerType` WHEN 2 THEN e.`Name` WHEN 3 THEN a.`Name` ELSE r.`OwnerName` END AS OwnerName,
               CASE r.`OwnerType` WHEN 2 THEN e.`Code` WHEN 3 THEN a.`AssetCode` END AS OwnerCode,
               COALESCE(b.`Name`, ab.`Name`, eb.`Name`) AS BranchName,
               (SELECT COUNT(*) FROM `TblTransactionDocument` d
                 WHERE d.`RefTrId` = r.`Id` AND d.`RefType` = CASE r.`OwnerType` WHEN 2 THEN 'EmployeeDocument' WHEN 3 THEN 'AssetDocument'
                                                                                 WHEN 4 THEN 'OtherDocument' ELSE 'CompanyDocument' END) AS AttachmentCount,
               u.`Name` AS CreatedByName
        FROM `TblDocumentRecord` r
        INNER JOIN `TblDocumentType` t ON t.`Id` = r.`DocumentTypeId`
        LEFT JOIN `TblEmployee` e ON e.`Id` = r.`EmployeeId`
        LEFT JOIN `TblEmployeeHr` h ON h.`EmployeeId` = r.`EmployeeId`
        LEFT JOIN `TblBranch` eb ON eb.`Id` = h.`BranchId`
        LEFT JOIN `TblFixedAsset` a ON a.`Id` = r.`FixedAssetId`
        LEFT JOIN `TblBranch` ab ON ab.`Id` = a.`BranchId`
        LEFT JOIN `TblBranch` b ON b.`Id` = r.`BranchId`
        LEFT JOIN `TblAppUser` u ON u.`Id` = r.`UserIdAdd`
        """;

    /// <summary>SQL for the user's branch rule.</summary>
    private const string BranchVisible = """
        (CASE r.`OwnerType`
            WHEN 2 THEN (h.`BranchId` IS NULL OR h.`BranchId` IN @BranchIds)
            WHEN 3 THEN a.`BranchId` IN @BranchIds
            ELSE (r.`BranchId` IS NULL OR r.`BranchId` IN @BranchIds) END)
        """;

    /// <summary>
    /// The expiry list of one owner type: manual records plus – for employees – HR's own
    /// stored expiry dates. The HR block is used only for the employee-documents view
    /// without a type filter; filtering by a document type means record rows only.
    /// </summary>
    private const string ExpirySource = """

        SELECT r.`Id` AS RecordId, r.`OwnerType`,
               CASE r.`OwnerType` WHEN 2 THEN r.`EmployeeId` WHEN 3 THEN r.`FixedAssetId` END AS OwnerId,
               CASE r.`OwnerType` WHEN 2 THEN e.`Code` WHEN 3 THEN a.`AssetCode` END AS OwnerCode,
               COALESCE(CASE r.`OwnerType` WHEN 2 THEN e.`Name` WHEN 3 THEN a.`Name` ELSE r.`OwnerName` END, '') AS OwnerName,
               COALESCE(b.`Name`, ab.`Name`, eb.`Name`) AS BranchName,
               t.`Name` AS DocumentTypeName, r.`DocumentNo`, r.`ExpiryDate`,
               COALESCE(r.`AlertDays`, t.`DefaultAlertDays`) AS AlertDays,
               COALESCE(r.`BranchId`, a.`BranchId`, h.`BranchId`) AS SortBranchId, r.`DocumentTypeId` AS TypeId,
               t.`RegionalName` AS TypeRegionalName
        FROM `TblDocumentRecord` r
        INNER JOIN `TblDocumentType` t ON t.`Id` = r.`DocumentTypeId`
        LEFT JOIN `TblEmployee` e ON e.`Id` = r.`EmployeeId`
        LEFT JOIN `TblEmployeeHr` h ON h.`EmployeeId` = r.`EmployeeId`
        LEFT JOIN `TblBranch` eb ON eb.`Id` = h.`BranchId`
        LEFT JOIN `TblFixedAsset` a ON a.`Id` = r.`FixedAssetId`
        LEFT JOIN `TblBranch` ab ON ab.`Id` = a.`BranchId`
        LEFT JOIN `TblBranch` b ON b.`Id` = r.`BranchId`
        WHERE r.`Status` = 1 AND r.`ExpiryDate` IS NOT NULL
          AND (r.`OwnerType` <> 2 OR (e.`IsActive` = 1 AND h.`LeftDate` IS NULL))
          AND (r.`OwnerType` <> 3 OR a.`Status` NOT IN (4, 5))
          AND {0}
        """;

    private const string HrSource = """

        SELECT NULL, 2, e.`Id`, e.`Code`, e.`Name`, b.`Name`, x.Document, x.Number, x.ExpiryDate, @HrAlertDays, h.`BranchId`, NULL, NULL
        FROM `TblEmployeeHr` h
        INNER JOIN `TblEmployee` e ON e.`Id` = h.`EmployeeId`
        LEFT JOIN `TblBranch` b ON b.`Id` = h.`BranchId`
        INNER JOIN (
            SELECT `EmployeeId`, 'ID / Iqama' AS Document, `IdNumber` AS Number, `IdExpiryDate` AS ExpiryDate FROM `TblEmployeeHr` WHERE `IdExpiryDate` IS NOT NULL
            UNION ALL SELECT `EmployeeId`, 'Passport', `PassportNo`, `PassportExpiryDate` FROM `TblEmployeeHr` WHERE `PassportExpiryDate` IS NOT NULL
            UNION ALL SELECT `EmployeeId`, 'Labour card / work permit', `LabourCardNo`, `LabourCardExpiryDate` FROM `TblEmployeeHr` WHERE `LabourCardExpiryDate` IS NOT NULL
            UNION ALL SELECT `EmployeeId`, 'Contract', NULL, `ContractEndDate` FROM `TblEmployeeHr` WHERE `ContractEndDate` IS NOT NULL
        ) x ON x.`EmployeeId` = h.`EmployeeId`
        WHERE e.`IsActive` = 1 AND h.`LeftDate` IS NULL AND {1}
        """;

    private static List<int> BranchIdsOrNone(List<int> branchIds) =>
        branchIds.Count == 0 ? [-1] : branchIds;

    /// <summary>Whether the user may do something in that owner's activity.</summary>
    private async Task<bool> CanAsync(int userId, DocumentOwnerType owner, RightType right) =>
        owner == DocumentOwnerType.FixedAsset && !tenantContext.FixedAssetsEnabled
            ? false
            : await IsUserAuthorizeAsync(userId, DocumentExpiry.ActivityOf(owner), right);

    /// <summary>
    /// Throwing counterpart of CanAsync. Fixed-asset owners are refused outright when the tenant
    /// lacks that module, before any right lookup; otherwise the check on the activity that
    /// ActivityOf gives for the owner is handed to EnsureRightAsync together with the action text.
    /// </summary>
    private async Task EnsureAsync(int userId, DocumentOwnerType owner, RightType right, string action)
    {
        if (owner == DocumentOwnerType.FixedAsset && !tenantContext.FixedAssetsEnabled)
        {
            throw new UnauthorizedAccessException($"Fixed Assets is not included in your subscription plan.");
        }
        await EnsureRightAsync(userId, DocumentExpiry.ActivityOf(owner), right, action);
    }

    #region Types

    /// <summary>
    /// A null appliesTo lists types for every owner kind, and activeOnly false includes inactive
    /// types. RecordCount counts records of any status, the same count that makes DeleteTypeAsync
    /// refuse. No right is checked here.
    /// </summary>
    public async Task<List<DocumentType>> GetTypesAsync(DocumentOwnerType? appliesTo, bool activeOnly)
    {
        string sql = """
            SELECT t.*, (SELECT COUNT(*) FROM `TblDocumentRecord` r WHERE r.`DocumentTypeId` = t.`Id`) AS RecordCount
            FROM `TblDocumentType` t
            WHERE (@AppliesTo IS NULL OR t.`AppliesTo` = @AppliesTo) AND (@ActiveOnly = 0 OR t.`IsActive` = 1)
            ORDER BY t.`AppliesTo`, t.`Name`;
            """;
        // appliesTo is sent as its int value or as null, so the @AppliesTo IS NULL test can switch
        // the filter off.
        return (await GetDataListAsync<DocumentType>(sql,
            new { AppliesTo = appliesTo.HasValue ? (int?)appliesTo : null, ActiveOnly = activeOnly })).ToList();
    }

    public async Task<int> SaveTypeAsync(DocumentType type, int userId)
    {
        // Checked before EnsureAsync, because the right lookup depends on which activity AppliesTo
        // maps to. On an update the right is checked against the requested AppliesTo, not the
        // stored one.
        if (!Enum.IsDefined(type.AppliesTo))
        {
            throw new InvalidOperationException("Choose what the document type is for.");
        }

        await EnsureAsync(userId, type.AppliesTo, RightType.Change, "change document types");

        // A null name becomes empty and is then trimmed: '  Passport ' is stored as 'Passport',
        // and a name made only of spaces is rejected just below.
        type.Name = (type.Name ?? "").Trim();
        if (type.Name.Length == 0)
        {
            throw new InvalidOperationException("Enter the document type's name.");
        }
        if (type.Name.Length > 150)
        {
            throw new InvalidOperationException("The name is too long (150 characters at most).");
        }
        if (type.DefaultAlertDays is < 0 or > 3650)
        {
            throw new InvalidOperationException("The warning period must be 0 to 3650 days.");
        }
        if (type.RenewalMonths is < 1 or > 600)
        {
            throw new InvalidOperationException("The renewal period must be 1 to 600 months.");
        }
        // A blank regional name is stored as NULL rather than as empty text.
        type.RegionalName = string.IsNullOrWhiteSpace(type.RegionalName) ? null : type.RegionalName.Trim();

        // Names are unique only within one AppliesTo; the Id <> @Id test skips the type being
        // updated so it does not clash with itself.
        var taken = await ExecuteScalarAsync<int>("""
            SELECT COUNT(*) FROM `TblDocumentType`
            WHERE `AppliesTo` = @AppliesTo AND `Name` = @Name AND `Id` <> @Id;
            """, new { type.AppliesTo, type.Name, type.Id });
        if (taken > 0)
        {
            throw new InvalidOperationException($"There is already a document type named '{type.Name}'.");
        }

        if (type.Id > 0)
        {
            var existing = await GetDataSingleAsync<DocumentType>(
                "SELECT * FROM `TblDocumentType` WHERE `Id` = @Id;", new { type.Id })
                ?? throw new InvalidOperationException("The document type was not found.");
            // A type may switch to another owner kind only while no record uses it, because
            // ValidateAsync requires a record's type to match its owner.
            if (existing.AppliesTo != type.AppliesTo && await ExecuteScalarAsync<int>(
                    "SELECT COUNT(*) FROM `TblDocumentRecord` WHERE `DocumentTypeId` = @Id;", new { type.Id }) > 0)
            {
                throw new InvalidOperationException("This type is used by documents, so what it is for cannot be changed.");
            }
            // IsActive is written from the input, which is how a type that is in use gets retired
            // instead of deleted.
            await ExecuteAsync("""
                UPDATE `TblDocumentType` SET `AppliesTo` = @AppliesTo, `Name` = @Name, `RegionalName` = @RegionalName,
                    `DefaultAlertDays` = @DefaultAlertDays, `RenewalMonths` = @RenewalMonths, `IsActive` = @IsActive
                WHERE `Id` = @Id;
                """, new { type.Id, AppliesTo = (int)type.AppliesTo, type.Name, type.RegionalName, type.DefaultAlertDays, type.RenewalMonths, type.IsActive });
            return type.Id;
        }

        // LAST_INSERT_ID() in the same command returns the new type's Id.
        return await ExecuteScalarAsync<int>("""
            INSERT INTO `TblDocumentType` (`AppliesTo`, `Name`, `RegionalName`, `DefaultAlertDays`, `RenewalMonths`, `IsActive`)
            VALUES (@AppliesTo, @Name, @RegionalName, @DefaultAlertDays, @RenewalMonths, @IsActive);
            SELECT LAST_INSERT_ID();
            """, new { AppliesTo = (int)type.AppliesTo, type.Name, type.RegionalName, type.DefaultAlertDays, type.RenewalMonths, type.IsActive });
    }

    public async Task DeleteTypeAsync(int id, int userId)
    {
        // The type is loaded first because the right to delete depends on the owner kind it
        // applies to.
        var existing = await GetDataSingleAsync<DocumentType>(
            "SELECT * FROM `TblDocumentType` WHERE `Id` = @Id;", new { Id = id })
            ?? throw new InvalidOperationException("The document type was not found.");
        await EnsureAsync(userId, existing.AppliesTo, RightType.Delete, "delete document types");

        // Any record that uses the type blocks the delete, whether active, renewed or cancelled.
        if (await ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM `TblDocumentRecord` WHERE `DocumentTypeId` = @Id;", new { Id = id }) > 0)
        {
            throw new InvalidOperationException("This type is used by documents. Make it inactive instead.");
        }
        await ExecuteAsync("DELETE FROM `TblDocumentType` WHERE `Id` = @Id;", new { Id = id });
    }

    #endregion

    #region Records

    public async Task<List<DocumentRecord>> GetRecordsAsync(DocumentOwnerType ownerType, int? ownerId,
        bool includeInactive, int userId, List<int> branchIds)
    {
        // The view right is checked before the owner id, so an unauthorised caller gets the rights
        // error first. Employee and asset lists need a positive owner id; company and other lists
        // ignore it.
        await EnsureAsync(userId, ownerType, RightType.View, "see these documents");
        if (ownerType is DocumentOwnerType.Employee or DocumentOwnerType.FixedAsset && ownerId.GetValueOrDefault() <= 0)
        {
            throw new InvalidOperationException("Choose the employee or asset.");
        }

        // The @OwnerType <> 2 and <> 3 guards apply the owner id only to employee and asset lists.
        // BranchVisible shows employee records whose HR branch is null or listed, asset records
        // only when the asset's branch is listed, and other records when their own branch is null
        // or listed. Rows are ordered by Status value, so active (1) comes first, then records
        // with an expiry date before those without, earliest expiry first, then type name.
        return (await GetDataListAsync<DocumentRecord>($"""
            {RecordSelect}
            WHERE r.`OwnerType` = @OwnerType
              AND (@OwnerType <> 2 OR r.`EmployeeId` = @OwnerId)
              AND (@OwnerType <> 3 OR r.`FixedAssetId` = @OwnerId)
              AND (@IncludeInactive = 1 OR r.`Status` = 1)
              AND {BranchVisible}
            ORDER BY r.`Status`, r.`ExpiryDate` IS NULL, r.`ExpiryDate`, t.`Name`;
            """,
            new { OwnerType = (int)ownerType, OwnerId = ownerId, IncludeInactive = includeInactive, BranchIds = BranchIdsOrNone(branchIds) })).ToList();
    }

    /// <summary>A record within application rights and branch access.</summary>
    public async Task<DocumentRecord?> GetRecordAsync(int id, int userId, List<int> branchIds)
    {
        // The branch rule is applied in SQL before any right check, so a record in another branch
        // and a missing id both give null. The inline CASE is the same rule as BranchVisible.
        var record = await GetDataSingleAsync<DocumentRecord>($"""
            {RecordSelect} WHERE r.`Id` = @Id AND (CASE r.`OwnerType`
                WHEN 2 THEN (h.`BranchId` IS NULL OR h.`BranchId` IN @BranchIds)
                WHEN 3 THEN a.`BranchId` IN @BranchIds
                ELSE (r.`BranchId` IS NULL OR r.`BranchId` IN @BranchIds) END);
            """, new { Id = id, BranchIds = BranchIdsOrNone(branchIds) });
        if (record is null)
        {
            return null;
        }

        // The right can only be checked once the owner type is known from the row.
        await EnsureAsync(userId, record.OwnerType, RightType.View, "see this document");
        return record;
    }

    private async Task<DocumentRecord> GetForChangeAsync(int id, int userId, List<int> branchIds, RightType right, string action)
    {
        // GetRecordAsync has already checked the view right; this adds the right the change needs,
        // so a change requires both rights.
        var record = await GetRecordAsync(id, userId, branchIds)
            ?? throw new InvalidOperationException("The document was not found.");
        await EnsureAsync(userId, record.OwnerType, right, action);
        return record;
    }

    /// <summary>Adds a document, or changes one that is still active.</summary>
    public async Task<int> SaveRecordAsync(DocumentRecord r, int userId, List<int> branchIds)
    {
        // Checked on the incoming value even for updates, where the owner is then replaced by the
        // stored one.
        if (!Enum.IsDefined(r.OwnerType))
        {
            throw new InvalidOperationException("Unknown document owner.");
        }

        if (r.Id > 0)
        {
            // Loading through GetForChangeAsync enforces branch access and the Change right on the
            // stored owner type.
            var existing = await GetForChangeAsync(r.Id, userId, branchIds, RightType.Change, "change this document");
            if (existing.Status != DocumentRecordStatus.Active)
            {
                throw new InvalidOperationException("Only an active document can be changed.");
            }
            // The owner of a real document cannot be switched.
            r.OwnerType = existing.OwnerType;
            r.EmployeeId = existing.EmployeeId;
            r.FixedAssetId = existing.FixedAssetId;
        }
        else
        {
            // New records check the Add right against the owner type the caller sent;
            // ValidateAsync then checks the owner itself.
            await EnsureAsync(userId, r.OwnerType, RightType.Add, "add documents");
        }

        // ValidateAsync may rewrite r by trimming texts and clearing owner fields, so args must be
        // built after it.
        await ValidateAsync(r, branchIds);

        // Dates are reduced to their date part, so no time of day is stored.
        var args = new
        {
            r.Id, OwnerType = (int)r.OwnerType, r.EmployeeId, r.FixedAssetId, r.OwnerName, r.BranchId, r.DocumentTypeId,
            r.DocumentNo, IssueDate = r.IssueDate?.Date, ExpiryDate = r.ExpiryDate?.Date, r.IssuedBy, r.AlertDays, r.Notes, UserId = userId,
        };

        if (r.Id > 0)
        {
            // The owner type, the owner ids and Status are not in the SET list; an update changes
            // only the descriptive fields and the modifier.
            await ExecuteAsync("""
                UPDATE `TblDocumentRecord` SET `OwnerName` = @OwnerName, `BranchId` = @BranchId, `DocumentTypeId` = @DocumentTypeId,
                    `DocumentNo` = @DocumentNo, `IssueDate` = @IssueDate, `ExpiryDate` = @ExpiryDate, `IssuedBy` = @IssuedBy,
                    `AlertDays` = @AlertDays, `Notes` = @Notes, `UserIdModify` = @UserId
                WHERE `Id` = @Id;
                """, args);
            return r.Id;
        }

        // New records start with Status 1 (active) and store the adding user.
        return await ExecuteScalarAsync<int>("""
            INSERT INTO `TblDocumentRecord` (`OwnerType`, `EmployeeId`, `FixedAssetId`, `OwnerName`, `BranchId`, `DocumentTypeId`, `DocumentNo`,
                `IssueDate`, `ExpiryDate`, `IssuedBy`, `AlertDays`, `Notes`, `Status`, `UserIdAdd`)
            VALUES (@OwnerType, @EmployeeId, @FixedAssetId, @OwnerName, @BranchId, @DocumentTypeId, @DocumentNo,
                @IssueDate, @ExpiryDate, @IssuedBy, @AlertDays, @Notes, 1, @UserId);
            SELECT LAST_INSERT_ID();
            """, args);
    }

    /// <summary>
    /// Blank or whitespace-only text becomes null, and other text is trimmed before the length
    /// test. For example '  AB-12 ' gives 'AB-12', while a 61-character value with max 60 throws
    /// with the given message.
    /// </summary>
    private static string? Clean(string? value, int max, string tooLong)
    {
        value = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        return value?.Length > max ? throw new InvalidOperationException(tooLong) : value;
    }

    /// <summary>The cross-record rules: the type fits the owner, dates fit, and the owner
    /// is within the user's branch. Trims the free texts and clears the owner fields that
    /// do not belong to the chosen owner.</summary>
    private async Task ValidateAsync(DocumentRecord r, List<int> branchIds)
    {
        // The free texts are cleaned first, so the OwnerName test further down sees null for blank
        // input.
        r.DocumentNo = Clean(r.DocumentNo, 60, "The document number is too long (60 characters at most).");
        r.IssuedBy = Clean(r.IssuedBy, 150, "Issued by is too long (150 characters at most).");
        r.Notes = Clean(r.Notes, 500, "The notes are too long (500 characters at most).");
        r.OwnerName = Clean(r.OwnerName, 150, "The name is too long (150 characters at most).");

        // A null AlertDays passes both range tests; the expiry SQL then falls back to the type's
        // DefaultAlertDays.
        if (r.AlertDays is < 0 or > 3650)
        {
            throw new InvalidOperationException("The warning period must be 0 to 3650 days.");
        }
        // This is tested only when both dates are given, and equal dates pass.
        if (r.IssueDate is not null && r.ExpiryDate is not null && r.ExpiryDate.Value.Date < r.IssueDate.Value.Date)
        {
            throw new InvalidOperationException("The expiry date is before the issue date.");
        }

        // An unknown type id and a missing one both come back as null, so both get the 'choose'
        // message.
        var type = await GetDataSingleAsync<DocumentType>(
            "SELECT * FROM `TblDocumentType` WHERE `Id` = @Id;", new { Id = r.DocumentTypeId })
            ?? throw new InvalidOperationException("Choose the document type.");
        if (type.AppliesTo != r.OwnerType)
        {
            throw new InvalidOperationException("This document type is not for this kind of owner.");
        }

        // The padded list is used only in SQL. The company and other branch check below uses the
        // raw branchIds, so an empty list there refuses any branch.
        var ids = BranchIdsOrNone(branchIds);
        switch (r.OwnerType)
        {
            case DocumentOwnerType.Employee:
                // Employee documents drop the asset id, the owner name and their own branch; their
                // branch comes from the employee's HR row instead.
                r.FixedAssetId = null;
                r.OwnerName = null;
                r.BranchId = null;
                // The LEFT JOIN lets an employee with no HR row, or with an HR row that has no
                // branch, pass for any user. A missing EmployeeId is sent as 0 and fails the
                // lookup.
                if (await ExecuteScalarAsync<int>("""
                    SELECT COUNT(*) FROM `TblEmployee` e LEFT JOIN `TblEmployeeHr` h ON h.`EmployeeId` = e.`Id`
                    WHERE e.`Id` = @Id AND (h.`BranchId` IS NULL OR h.`BranchId` IN @BranchIds);
                    """, new { Id = r.EmployeeId.GetValueOrDefault(), BranchIds = ids }) == 0)
                {
                    throw new InvalidOperationException("The employee was not found.");
                }
                break;
            case DocumentOwnerType.FixedAsset:
                // Asset documents keep only FixedAssetId as their owner.
                r.EmployeeId = null;
                r.OwnerName = null;
                r.BranchId = null;   // the asset's branch is the record's
                // An asset with a null branch never matches IN, so it cannot receive documents.
                if (await ExecuteScalarAsync<int>(
                        "SELECT COUNT(*) FROM `TblFixedAsset` WHERE `Id` = @Id AND `BranchId` IN @BranchIds;",
                        new { Id = r.FixedAssetId.GetValueOrDefault(), BranchIds = ids }) == 0)
                {
                    throw new InvalidOperationException("The asset was not found.");
                }
                break;
            default:
                // Company documents and other documents keep neither an employee id nor an asset
                // id.
                r.EmployeeId = null;
                r.FixedAssetId = null;
                // Company documents carry no owner name; any other owner type that reaches this
                // branch must name its owner.
                if (r.OwnerType == DocumentOwnerType.Company)
                {
                    r.OwnerName = null;
                }
                else if (r.OwnerName is null)
                {
                    throw new InvalidOperationException("Enter what the document belongs to (e.g. the vehicle).");
                }
                // A null branch is allowed, and under the branch rule it makes the record visible
                // in every branch.
                if (r.BranchId.HasValue && !branchIds.Contains(r.BranchId.Value))
                {
                    throw new UnauthorizedAccessException("You do not have access to this branch.");
                }
                break;
        }
    }

    /// <summary>Renews a document: a new record carries on from it (kept active), and
    /// the old one becomes Renewed. Both in one transaction.</summary>
    public async Task<int> RenewAsync(int id, DocumentRenewRequest request, int userId, List<int> branchIds)
    {
        // Renewal needs the Add right on top of the view right checked by the lookup. The status
        // test here only gives an early answer; the locked check inside the transaction is the one
        // that decides.
        var original = await GetForChangeAsync(id, userId, branchIds, RightType.Add, "renew documents");
        if (original.Status != DocumentRecordStatus.Active)
        {
            throw new InvalidOperationException("Only an active document can be renewed.");
        }

        // The new record keeps the owner, branch, type and warning period. The document number,
        // dates and notes come from the request, and IssuedBy falls back to the old value when the
        // request leaves it null.
        var renewed = new DocumentRecord
        {
            OwnerType = original.OwnerType,
            EmployeeId = original.EmployeeId,
            FixedAssetId = original.FixedAssetId,
            OwnerName = original.OwnerType == DocumentOwnerType.Other ? original.OwnerName : null,
            BranchId = original.BranchId,
            DocumentTypeId = original.DocumentTypeId,
            AlertDays = original.AlertDays,
            DocumentNo = request.DocumentNo,
            IssueDate = request.IssueDate,
            ExpiryDate = request.ExpiryDate,
            IssuedBy = request.IssuedBy ?? original.IssuedBy,
            Notes = request.Notes,
        };
        // Before the transaction opens, this reruns the branch and type checks for the current
        // user and trims the request's texts.
        await ValidateAsync(renewed, branchIds);
        // ValidateAsync accepts a record with no expiry date, but a renewal must have one.
        if (renewed.ExpiryDate is null)
        {
            throw new InvalidOperationException("Enter the new expiry date.");
        }

        using var cn = DapperConnection();
        // The connection is opened only when it is closed, because BeginTransaction needs an open
        // connection.
        if (cn.State == System.Data.ConnectionState.Closed) cn.Open();
        using var txn = cn.BeginTransaction();
        try
        {
            // FOR UPDATE: two renewals at once must not both pass the "Active" check.
            var status = await cn.ExecuteScalarAsync<int?>(
                "SELECT `Status` FROM `TblDocumentRecord` WHERE `Id` = @Id FOR UPDATE;", new { Id = id }, txn);
            // A null status, which means the row is gone, also fails this test; the throw lands in
            // the catch below, which rolls back.
            if (status != (int)DocumentRecordStatus.Active)
            {
                throw new InvalidOperationException("This document was already renewed or cancelled.");
            }

            // Same INSERT as in SaveRecordAsync, run on the transaction; the new record is active.
            var newId = await cn.ExecuteScalarAsync<int>("""
                INSERT INTO `TblDocumentRecord` (`OwnerType`, `EmployeeId`, `FixedAssetId`, `OwnerName`, `BranchId`, `DocumentTypeId`, `DocumentNo`,
                    `IssueDate`, `ExpiryDate`, `IssuedBy`, `AlertDays`, `Notes`, `Status`, `UserIdAdd`)
                VALUES (@OwnerType, @EmployeeId, @FixedAssetId, @OwnerName, @BranchId, @DocumentTypeId, @DocumentNo,
                    @IssueDate, @ExpiryDate, @IssuedBy, @AlertDays, @Notes, 1, @UserId);
                SELECT LAST_INSERT_ID();
                """, new { OwnerType = (int)renewed.OwnerType, renewed.EmployeeId, renewed.FixedAssetId, renewed.OwnerName,
                    renewed.BranchId, renewed.DocumentTypeId, renewed.DocumentNo, IssueDate = renewed.IssueDate?.Date,
                    ExpiryDate = renewed.ExpiryDate?.Date, renewed.IssuedBy, renewed.AlertDays, renewed.Notes, UserId = userId }, txn);

            // Status 2 marks the old record as renewed, and RenewedById links it to its successor,
            // the link that DeleteAsync follows to undo a renewal.
            await cn.ExecuteAsync("""
                UPDATE `TblDocumentRecord` SET `Status` = 2, `RenewedById` = @NewId, `UserIdModify` = @UserId WHERE `Id` = @Id;
                """, new { Id = id, NewId = newId, UserId = userId }, txn);

            txn.Commit();
            return newId;
        }
        catch
        {
            // Any failure, including the status check above, rolls back both statements and
            // rethrows the exception.
            txn.Rollback();
            throw;
        }
    }

    /// <summary>Cancels a document – kept on the record, out of the expiry alerts.</summary>
    public async Task CancelAsync(int id, int userId, List<int> branchIds)
    {
        // Status 3 is cancelled. The expiry SQL takes only Status 1 rows, so the record leaves the
        // alerts but still appears in GetRecordsAsync when inactive records are included.
        var r = await GetForChangeAsync(id, userId, branchIds, RightType.Change, "cancel documents");
        if (r.Status != DocumentRecordStatus.Active)
        {
            throw new InvalidOperationException("Only an active document can be cancelled.");
        }
        await ExecuteAsync(
            "UPDATE `TblDocumentRecord` SET `Status` = 3, `UserIdModify` = @UserId WHERE `Id` = @Id;",
            new { Id = id, UserId = userId });
    }

    /// <summary>Deletes the record and its attached copies; a document renewed by it
    /// becomes Active again.</summary>
    public async Task DeleteAsync(int id, int userId, List<int> branchIds)
    {
        // Records of any status may be deleted; only branch access and the Delete right are
        // checked.
        var r = await GetForChangeAsync(id, userId, branchIds, RightType.Delete, "delete documents");
        using var cn = DapperConnection();
        if (cn.State == System.Data.ConnectionState.Closed) cn.Open();
        using var txn = cn.BeginTransaction();
        try
        {
            // The steps run in this order: a predecessor that this record renewed goes back to
            // Status 1 with its link cleared, then the attachments are removed, then the record
            // itself. All three commit or roll back together.
            await cn.ExecuteAsync("""
                UPDATE `TblDocumentRecord` SET `Status` = 1, `RenewedById` = NULL WHERE `RenewedById` = @Id AND `Status` = 2;
                """, new { Id = id }, txn);
            // Attachments are matched by RefType and RefTrId, the same pair that RecordSelect's
            // AttachmentCount counts; the RefType comes from the loaded record's
            // AttachmentRefType.
            await cn.ExecuteAsync(
                "DELETE FROM `TblTransactionDocument` WHERE `RefType` = @RefType AND `RefTrId` = @Id;",
                new { RefType = r.AttachmentRefType, Id = id }, txn);
            await cn.ExecuteAsync("DELETE FROM `TblDocumentRecord` WHERE `Id` = @Id;", new { Id = id }, txn);
            txn.Commit();
        }
        catch
        {
            txn.Rollback();
            throw;
        }
    }

    #endregion

    #region Expiry reports

    /// <summary>
    /// The owner types this user may see the expiry of – HR's employee documents join
    /// the employee type when payroll is on.
    /// </summary>
    private async Task<(List<int> Owners, bool HrFile)> VisibleOwnersAsync(int userId)
    {
        // Each owner type is checked in turn through CanAsync, so fixed assets are left out when
        // the module is off. The list holds the owner types as ints for the IN @Owners clause.
        var owners = new List<int>();
        foreach (DocumentOwnerType owner in Enum.GetValues<DocumentOwnerType>())
        {
            if (await CanAsync(userId, owner, RightType.View))
            {
                owners.Add((int)owner);
            }
        }
        // The HR block is added only when payroll is enabled and this user can see employee
        // documents.
        return (owners, tenantContext.PayrollEnabled && owners.Contains((int)DocumentOwnerType.Employee));
    }

    /// <summary>
    /// The expiries of everything currently listed: all actual records, plus the HR
    /// block for employees (skipped when the list is narrowed to a document type, since
    /// HR carries no document types). Filtering to a branch narrows HR too.
    /// </summary>
    private async Task<List<DocumentExpiryRow>> QueryExpiryAsync(List<int> owners, bool hrFile, List<int>? branchIds,
        int hrAlertDays, DocumentExpiryFilter filter)
    {
        // No visible owner types would give an empty IN list, so the query is skipped.
        if (owners.Count == 0)
        {
            return [];
        }

        // A null branchIds means no branch limit, and both filters become 1 = 1. A list, even an
        // empty one, applies the branch rule.
        var branchFilter = branchIds is null ? "1 = 1" : BranchVisible;
        var hrBranchFilter = branchIds is null ? "1 = 1" : "(h.`BranchId` IS NULL OR h.`BranchId` IN @BranchIds)";
        // {0} of ExpirySource receives the owner filter joined to the branch filter, for example
        // r.`OwnerType` IN @Owners AND (CASE r.`OwnerType` ... END).
        var union = string.Format(ExpirySource, "r.`OwnerType` IN @Owners AND " + branchFilter);
        // HR lines have no document type, so a type filter would drop them all below; with a type
        // filter they are not queried at all.
        if (hrFile && filter?.DocumentTypeId is null)
        {
            union += "\nUNION ALL" + string.Format(HrSource, "", hrBranchFilter);
        }

        // The union is wrapped so that one ORDER BY, by expiry date and then owner name, covers
        // record lines and HR lines alike. @BranchIds is always bound, even when the filters do
        // not use it.
        var all = (await GetDataListAsync<ExpirySourceRow>(
            $"SELECT * FROM ({union}) z ORDER BY z.ExpiryDate, z.OwnerName;",
            new { Owners = owners, BranchIds = BranchIdsOrNone(branchIds ?? []), HrAlertDays = hrAlertDays })).ToList();

        // Days are counted from the local date. An expiry dated yesterday gives DaysLeft -1, and
        // one dated today gives 0.
        var today = DateTime.Today;
        var search = filter?.Search?.Trim();
        // The owner type, branch and type filters run in memory; the branch filter compares
        // SortBranchId, which is the record's own branch, else the asset's, else the HR branch.
        // For an expiry 10 days away with AlertDays 30, a null WithinDays keeps the line (10 <=
        // 30), WithinDays 7 drops it, and WithinDays 0 keeps only lines already expired. The
        // search is a case-insensitive substring match on owner name, code, type name or document
        // number.
        return all
            .Where(x => filter?.OwnerType is null || x.OwnerType == (int)filter.OwnerType)
            .Where(x => filter?.BranchId is null || x.SortBranchId == filter.BranchId)
            .Where(x => filter?.DocumentTypeId is null || x.TypeId == filter.DocumentTypeId)
            .Select(x => new DocumentExpiryRow
            {
                RecordId = x.RecordId,
                OwnerType = (DocumentOwnerType)x.OwnerType,
                OwnerId = x.OwnerId,
                OwnerCode = x.OwnerCode,
                OwnerName = x.OwnerName ?? "",
                BranchName = x.BranchName,
                DocumentTypeName = x.DocumentTypeName ?? "",
                DocumentTypeRegionalName = x.TypeRegionalName,
                DocumentNo = x.DocumentNo,
                ExpiryDate = x.ExpiryDate,
                AlertDays = x.AlertDays,
                DaysLeft = (x.ExpiryDate.Date - today).Days,
            })
            .Where(x => filter?.WithinDays switch
            {
                0 => x.DaysLeft < 0,                                  // expired only
                int d => x.DaysLeft <= d,
                _ => x.DaysLeft <= x.AlertDays,                       // default: expired or within the warning
            })
            .Where(x => string.IsNullOrEmpty(search)
                || x.OwnerName.Contains(search, StringComparison.OrdinalIgnoreCase)
                || x.OwnerCode?.Contains(search, StringComparison.OrdinalIgnoreCase) == true
                || x.DocumentTypeName.Contains(search, StringComparison.OrdinalIgnoreCase)
                || x.DocumentNo?.Contains(search, StringComparison.OrdinalIgnoreCase) == true)
            .ToList();
    }

    public async Task<List<DocumentExpiryRow>> GetExpiringAsync(DocumentExpiryFilter filter, int userId, List<int> branchIds)
    {
        // A value of -5 or 4000, for example, is reset to null rather than rejected; 0 stays and
        // means expired only.
        if (filter.WithinDays is < 0 or > 3650)
        {
            // An out-of-range value falls back to each one's own warning period.
            filter.WithinDays = null;
        }
        var (owners, hrFile) = await VisibleOwnersAsync(userId);
        // A user who may view no owner type is refused outright here, whereas GetAlertCountAsync
        // returns 0 in the same case.
        if (owners.Count == 0)
        {
            throw new UnauthorizedAccessException("Not authorised to see documents.");
        }
        // The caller's branch list is always applied, and the HR warning period comes from the
        // settings row.
        return await QueryExpiryAsync(owners, hrFile, branchIds, (await GetAlertSettingAsync()).HrAlertDays, filter);
    }

    /// <summary>How many visible expiries are in the notification pop-up (already within
    /// each one's own warning period). 0 when the user may not see them.</summary>
    public async Task<int> GetAlertCountAsync(int userId, List<int> branchIds)
    {
        // The pop-up needs its own alert right before any owner rights are looked at.
        if (!await IsUserAuthorizeAsync(userId, AppActivity.DocumentExpiryAlert, RightType.View))
        {
            return 0;
        }
        var (owners, hrFile) = await VisibleOwnersAsync(userId);
        if (owners.Count == 0)
        {
            return 0;
        }
        // An empty filter means each line's own warning period, with expired lines included; only
        // the number of lines is returned.
        return (await QueryExpiryAsync(owners, hrFile, branchIds, (await GetAlertSettingAsync()).HrAlertDays, new DocumentExpiryFilter())).Count;
    }

    /// <summary>The in-warning expiries for the scheduled email's body. No user, hence
    /// no branch or activity limit.</summary>
    public async Task<List<DocumentExpiryRow>> GetAlertsForEmailAsync(DateTime today)
    {
        // Every owner type and the HR block are included, without the module and payroll checks
        // that VisibleOwnersAsync makes.
        var all = Enum.GetValues<DocumentOwnerType>().Select(o => (int)o).ToList();
        return await QueryExpiryAsync(all, hrFile: true, branchIds: null, (await GetAlertSettingAsync()).HrAlertDays, new DocumentExpiryFilter());
    }

    /// <summary>
    /// The monitor page's own expiry items within the given branches; fixed assets only
    /// when that module is enabled.
    /// </summary>
    public async Task<List<DocumentExpiryRow>> GetAlertsForMonitorAsync(List<int> branchIds)
    {
        // Fixed assets are dropped when the module is off, but unlike VisibleOwnersAsync no user
        // rights are checked here, and HR lines are included whatever the payroll setting.
        var owners = Enum.GetValues<DocumentOwnerType>()
            .Where(o => o != DocumentOwnerType.FixedAsset || tenantContext.FixedAssetsEnabled)
            .Select(o => (int)o).ToList();
        return await QueryExpiryAsync(owners, hrFile: true, branchIds, (await GetAlertSettingAsync()).HrAlertDays, new DocumentExpiryFilter());
    }

    /// <summary>
    /// Receives the union's columns by name. HR lines leave RecordId, TypeId and TypeRegionalName
    /// null, which is why those are nullable, while ExpiryDate is not nullable because both sources
    /// drop null dates.
    /// </summary>
    private sealed class ExpirySourceRow
    {
        public int? RecordId { get; set; }
        public int OwnerType { get; set; }
        public int? OwnerId { get; set; }
        public string? OwnerCode { get; set; }
        public string? OwnerName { get; set; }
        public string? BranchName { get; set; }
        public string? DocumentTypeName { get; set; }
        public string? DocumentNo { get; set; }
        public DateTime ExpiryDate { get; set; }
        public int AlertDays { get; set; }
        public int? SortBranchId { get; set; }
        public int? TypeId { get; set; }
        public string? TypeRegionalName { get; set; }
    }

    #endregion

    #region Alert settings

    /// <summary>
    /// When no row exists yet, a default-constructed setting is returned, so callers always get an
    /// object.
    /// </summary>
    public async Task<DocumentAlertSetting> GetAlertSettingAsync() =>
        await GetDataSingleAsync<DocumentAlertSetting>("SELECT * FROM `TblDocumentAlertSetting` WHERE `Id` = 1;") ?? new();

    public async Task SaveAlertSettingAsync(DocumentAlertSetting s, int userId)
    {
        if (s.SendHour is < 0 or > 23)
        {
            throw new InvalidOperationException("The send hour must be between 0 and 23.");
        }
        // The allowed range of -840 to 840 minutes is ±14 hours.
        if (s.UtcOffsetMinutes is < -840 or > 840)
        {
            throw new InvalidOperationException("Unknown time zone.");
        }
        // An unknown frequency is quietly set to daily rather than rejected.
        if (!Enum.IsDefined(s.Frequency)) { s.Frequency = DocumentAlertFrequency.Daily; }
        if (s.HrAlertDays is < 0 or > 3650)
        {
            throw new InvalidOperationException("The warning period must be 0 to 3650 days.");
        }

        // Recipients may be separated by commas, semicolons or new lines. Entries are trimmed,
        // empty ones are dropped, and duplicates that differ only in case are removed with the
        // first spelling kept, so 'one, ONE;two' gives two entries.
        var recipients = (s.Recipients ?? "")
            .Split([',', ';', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Recipients are required only while email is on, but the count and address checks apply
        // either way.
        if (s.EmailEnabled && recipients.Count == 0)
        {
            throw new InvalidOperationException("Enter at least one recipient email.");
        }
        if (recipients.Count > MaxRecipients)
        {
            throw new InvalidOperationException($"Send to {MaxRecipients} recipients or fewer.");
        }
        foreach (var r in recipients)
        {
            if (!System.Net.Mail.MailAddress.TryCreate(r, out _))
            {
                throw new InvalidOperationException($"'{r}' is not a valid email address.");
            }
        }
        // The list is stored as one comma-joined string, or as NULL when empty; the 1000-character
        // limit applies to the joined text.
        s.Recipients = recipients.Count > 0 ? string.Join(",", recipients) : null;
        if (s.Recipients?.Length > 1000)
        {
            throw new InvalidOperationException("The recipient list is too long.");
        }

        // Upserts the single row with Id 1. LastSentAt and LastError are not in the column list,
        // so saving settings keeps the send state.
        await ExecuteAsync("""
            INSERT INTO `TblDocumentAlertSetting` (`Id`, `EmailEnabled`, `Recipients`, `Frequency`, `SendHour`, `UtcOffsetMinutes`, `HrAlertDays`, `UserIdModify`)
            VALUES (1, @EmailEnabled, @Recipients, @Frequency, @SendHour, @UtcOffsetMinutes, @HrAlertDays, @UserId)
            ON DUPLICATE KEY UPDATE `EmailEnabled` = VALUES(`EmailEnabled`), `Recipients` = VALUES(`Recipients`), `Frequency` = VALUES(`Frequency`),
                `SendHour` = VALUES(`SendHour`), `UtcOffsetMinutes` = VALUES(`UtcOffsetMinutes`), `HrAlertDays` = VALUES(`HrAlertDays`),
                `UserIdModify` = VALUES(`UserIdModify`);
            """, new
            {
                s.EmailEnabled, s.Recipients, Frequency = (int)s.Frequency, s.SendHour,
                s.UtcOffsetMinutes, s.HrAlertDays, UserId = userId,
            });
    }

    /// <summary>
    /// The last scheduled send on or before <paramref name="utcNow"/>.
    /// </summary>
    public static DateTime LatestSlotUtc(DocumentAlertSetting s, DateTime utcNow)
    {
        // Works in the tenant's local time by adding the offset, takes SendHour on that local day,
        // and steps back a day if that time is still ahead. For example, with offset 180, SendHour
        // 8 and utcNow 04:00, local time is 07:00; today's 08:00 is still ahead, so the slot is
        // yesterday 08:00 local, returned as yesterday 05:00 UTC.
        var offset = TimeSpan.FromMinutes(s.UtcOffsetMinutes);
        var shifted = utcNow + offset;
        var slot = shifted.Date.AddHours(s.SendHour);
        if (slot > shifted)
        {
            slot = slot.AddDays(-1);
        }
        if (s.Frequency == DocumentAlertFrequency.Weekly)
        {
            // (day of week - Monday + 7) % 7 is the number of days since Monday: 0 for Monday, 6
            // for Sunday. Weekly slots therefore fall on the Monday on or before the daily slot,
            // at the same hour.
            slot = slot.AddDays(-(((int)slot.DayOfWeek - (int)DayOfWeek.Monday + 7) % 7));
        }
        // Subtracting the offset turns the local slot back into UTC.
        return slot - offset;
    }

    /// <summary>Takes the claim on a scheduled send – exactly once across processes.</summary>
    public async Task<bool> ClaimAlertEmailAsync(DateTime? previousLastSentAt, DateTime utcNow) =>
        await ExecuteAsync(
            "UPDATE `TblDocumentAlertSetting` SET `LastSentAt` = @Now WHERE `Id` = 1 AND `LastSentAt` <=> @Previous;",
            new { Now = utcNow, Previous = previousLastSentAt }) == 1;

    /// <summary>Records a send's outcome: on a failure nulls the time so the slot is retried.</summary>
    public async Task SetAlertEmailResultAsync(DateTime? lastSentAt, string? error) =>
        await ExecuteAsync(
            "UPDATE `TblDocumentAlertSetting` SET `LastSentAt` = @LastSentAt, `LastError` = @Error WHERE `Id` = 1;",
            new { LastSentAt = lastSentAt, Error = error?.Length > 1000 ? error[..1000] : error });

    #endregion
}
