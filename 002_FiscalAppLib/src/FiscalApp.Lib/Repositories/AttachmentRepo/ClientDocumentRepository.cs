/*
 * Stores and serves client attachments in TblClientDocument: file bytes plus name, type, size,
 * note and uploader. Upload and delete first work out whether the client is a customer or a
 * vendor, then check the user's right on that activity. Listing and download have no rights check.
 * Each method sets the inherited SqlQuery field just before the call that uses it, so a method
 * with two queries runs them one after the other.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Dapper;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models;
using FiscalApp.Models.AttachmentModels;

namespace FiscalApp.Lib.Repositories.AttachmentRepo
{
    public class ClientDocumentRepository : MasterBase, IClientDocumentRepository
    {
        public ClientDocumentRepository(ITenantContext tenantContext) : base(tenantContext)
        {
        }

        /// <summary>
        /// Maps the client's TypeCode to the activity whose rights govern its attachments: "C"
        /// gives Customer and every other code gives Vendor. A null result, as for an id with no
        /// client row, throws rather than defaulting.
        /// </summary>
        private async Task<AppActivity> ActivityForClientAsync(int clientId)
        {
            SqlQuery = "SELECT `TypeCode` FROM `TblClient` WHERE `Id` = @Id;";
            var typeCode = await ExecuteScalarAsync<string>(SqlQuery, new { Id = clientId })
                ?? throw new InvalidOperationException("Client not found.");
            return typeCode == "C" ? AppActivity.Customer : AppActivity.Vendor;
        }

        /// <summary>
        /// Returns metadata only; FileData is not selected, so listing never loads file contents.
        /// The LEFT JOIN keeps documents whose uploader has no user row, with UploadedByName null,
        /// and the newest upload comes first.
        /// </summary>
        public async Task<IEnumerable<ClientDocument>> GetForVendorAsync(int clientId)
        {
            SqlQuery = @"
SELECT d.`Id`, d.`ClientId`, d.`FileName`, d.`FileType`, d.`FileSizeBytes`, d.`Note`, d.`UserIdAdd`, d.`CreatedAt`,
       u.`Name` AS UploadedByName
FROM `TblClientDocument` d
LEFT JOIN `TblAppUser` u ON d.`UserIdAdd` = u.`Id`
WHERE d.`ClientId` = @ClientId
ORDER BY d.`CreatedAt` DESC;";
            return await GetDataListAsync<ClientDocument>(SqlQuery, new { ClientId = clientId });
        }

        public async Task<bool> UploadAsync(int clientId, string fileName, string fileType, byte[] fileBytes, string note, int userId)
        {
            var activity = await ActivityForClientAsync(clientId);
            // Edit is checked only when Add is refused, so either right lets a user attach.
            if (!await IsUserAuthorizeAsync(userId, activity, RightType.Add) &&
                !await IsUserAuthorizeAsync(userId, activity, RightType.Edit))
                throw new UnauthorizedAccessException("Not authorised to attach files to this client.");

            SqlQuery = @"
INSERT INTO `TblClientDocument` (`ClientId`, `FileName`, `FileType`, `FileSizeBytes`, `FileData`, `Note`, `UserIdAdd`)
VALUES (@ClientId, @FileName, @FileType, @FileSizeBytes, @FileData, @Note, @UserIdAdd);";
            // FileSizeBytes is taken from the array itself, e.g. a 2048-byte upload stores 2048,
            // so fileBytes must not be null. True means a row was inserted.
            return await ExecuteAsync(SqlQuery, new
            {
                ClientId = clientId,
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
            SqlQuery = "SELECT `FileData`, `FileName`, `FileType` FROM `TblClientDocument` WHERE `Id` = @Id;";
            var d = await GetDataSingleAsync<(byte[] Data, string FileName, string FileType)>(SqlQuery, new { Id = documentId });
            return d.Data == null ? null : (d.Data, d.FileName, d.FileType);
        }

        public async Task<bool> DeleteAsync(int documentId, int userId)
        {
            SqlQuery = "SELECT `ClientId` FROM `TblClientDocument` WHERE `Id` = @Id;";
            var clientId = await ExecuteScalarAsync<int?>(SqlQuery, new { Id = documentId });
            // An unknown document id returns false before any rights check runs.
            if (clientId == null) return false;

            var activity = await ActivityForClientAsync(clientId.Value);
            // Removing takes the Edit right alone, stricter than upload, which accepts Add or
            // Edit.
            await EnsureRightAsync(userId, activity, RightType.Edit, "remove attachments from this client");

            SqlQuery = "DELETE FROM `TblClientDocument` WHERE `Id` = @Id;";
            return await ExecuteAsync(SqlQuery, new { Id = documentId }) > 0;
        }
    }
}
