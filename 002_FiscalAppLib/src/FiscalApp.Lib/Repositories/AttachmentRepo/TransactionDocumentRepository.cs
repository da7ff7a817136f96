/*
 * Keeps attachments for transaction documents in TblTransactionDocument, each one identified by a
 * RefType and RefTrId pair. ActivityRegistry turns the document type into an activity. That
 * activity's rights gate upload (Add or Edit) and delete (Edit). Listing and download read without
 * a rights check. A type with no registered activity can neither take attachments nor have them
 * removed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Dapper;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models;
using FiscalApp.Models.AttachmentModels;
using FiscalApp.Models.NonDBModels;

namespace FiscalApp.Lib.Repositories.AttachmentRepo
{
    public class TransactionDocumentRepository : MasterBase, ITransactionDocumentRepository
    {
        public TransactionDocumentRepository(ITenantContext tenantContext) : base(tenantContext)
        {
        }

        /// <summary>Activity that governs attachments on this document; unknown types cannot have attachments.</summary>
        private static AppActivity ActivityFor(string refType)
        {
            var activity = ActivityRegistry.FromRefType(refType);
            // The refusal is raised as UnauthorizedAccessException, so callers handle an
            // unsupported type the same way as a missing right.
            if (activity == null)
                throw new UnauthorizedAccessException($"Attachments are not allowed for document type '{refType}'.");
            return activity.Value;
        }

        private async Task EnsureCanAttachAsync(int userId, string refType)
        {
            var activity = ActivityFor(refType);
            // Edit is asked only after Add is refused; either right is enough to attach.
            if (!await IsUserAuthorizeAsync(userId, activity, RightType.Add) &&
                !await IsUserAuthorizeAsync(userId, activity, RightType.Edit))
                throw new UnauthorizedAccessException("Not authorised to attach files to this document.");
        }

        /// <summary>
        /// Matches on both RefType and RefTrId, so a document of another type that shares the same
        /// number contributes no files. File bytes are not selected, UploadedByName is null when
        /// the user row is gone, and the newest upload comes first.
        /// </summary>
        public async Task<IEnumerable<TransactionDocument>> GetForTransactionAsync(string refType, int refTrId)
        {
            SqlQuery = @"
SELECT d.`Id`, d.`RefType`, d.`RefTrId`, d.`FileName`, d.`FileType`, d.`FileSizeBytes`, d.`Note`, d.`UserIdAdd`, d.`CreatedAt`,
       u.`Name` AS UploadedByName
FROM `TblTransactionDocument` d
LEFT JOIN `TblAppUser` u ON d.`UserIdAdd` = u.`Id`
WHERE d.`RefType` = @RefType AND d.`RefTrId` = @RefTrId
ORDER BY d.`CreatedAt` DESC;";
            return await GetDataListAsync<TransactionDocument>(SqlQuery, new { RefType = refType, RefTrId = refTrId });
        }

        public async Task<bool> UploadAsync(string refType, int refTrId, string fileName, string fileType, byte[] fileBytes, string note, int userId)
        {
            // The check throws before the insert, so a refused user leaves no row behind.
            await EnsureCanAttachAsync(userId, refType);

            SqlQuery = @"
INSERT INTO `TblTransactionDocument` (`RefType`, `RefTrId`, `FileName`, `FileType`, `FileSizeBytes`, `FileData`, `Note`, `UserIdAdd`)
VALUES (@RefType, @RefTrId, @FileName, @FileType, @FileSizeBytes, @FileData, @Note, @UserIdAdd);";
            // FileSizeBytes comes from the array length, e.g. 5000 bytes stores 5000; true means a
            // row was inserted.
            return await ExecuteAsync(SqlQuery, new
            {
                RefType = refType,
                RefTrId = refTrId,
                FileName = fileName,
                FileType = fileType,
                FileSizeBytes = (long)fileBytes.Length,
                FileData = fileBytes,
                Note = note,
                UserIdAdd = userId
            }) > 0;
        }

        public async Task<(byte[] Bytes, string FileName, string FileType)?> DownloadAsync(int documentId)
        {
            SqlQuery = "SELECT `FileData`, `FileName`, `FileType` FROM `TblTransactionDocument` WHERE `Id` = @Id;";
            var d = await GetDataSingleAsync<(byte[] Data, string FileName, string FileType)>(SqlQuery, new { Id = documentId });
            // A null Data value gives null rather than a tuple with no content.
            return d.Data == null ? null : (d.Data, d.FileName, d.FileType);
        }

        public async Task<bool> DeleteAsync(int documentId, int userId)
        {
            SqlQuery = "SELECT `RefType` FROM `TblTransactionDocument` WHERE `Id` = @Id;";
            var refType = await ExecuteScalarAsync<string>(SqlQuery, new { Id = documentId });
            // A missing document returns false. A stored RefType that the registry does not map
            // throws from ActivityFor on the next line instead.
            if (refType == null) return false;

            // Delete needs Edit; Add alone is not enough here.
            await EnsureRightAsync(userId, ActivityFor(refType), RightType.Edit, "remove attachments from this document");

            SqlQuery = "DELETE FROM `TblTransactionDocument` WHERE `Id` = @Id;";
            return await ExecuteAsync(SqlQuery, new { Id = documentId }) > 0;
        }
    }
}
