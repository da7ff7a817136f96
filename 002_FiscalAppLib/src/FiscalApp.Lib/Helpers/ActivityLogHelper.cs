using Dapper;
using FiscalApp.Lib.MySqlLib;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models.CommonModels;
using FiscalApp.Models.NonDBModels;
using MySqlConnector;
using System.Data;

namespace FiscalApp.Lib.Helpers
{
    /// <summary>
    /// Every method except LogStandaloneAsync writes through the caller's connection and
    /// transaction, so its log row commits or rolls back with the caller's work.
    /// </summary>
    public static class ActivityLogHelper
    {
        /// <summary>Inserts an activity log row inside an existing transaction.</summary>
        public static async Task LogAsync(IDbConnection cn, IDbTransaction transaction,
            string refType, int refTrId, string action, string description, int userId)
        {
            const string sql = @"
INSERT INTO `TblActivityLog` (`RefType`, `RefTrId`, `Action`, `Description`, `UserId`)
VALUES (@RefType, @RefTrId, @Action, @Description, @UserId);";

            // CreatedAt is not in the column list here, unlike LogStandaloneAsync, which stamps
            // UTC_TIMESTAMP() itself.
            await cn.ExecuteAsync(sql, new { RefType = refType, RefTrId = refTrId, Action = action, Description = description, UserId = userId }, transaction);
        }

        /// <summary>
        /// True when the parent document's Status is still 1 (a stored draft).
        /// </summary>
        /// <param name="tableName">Parent table, e.g. TblSalesInvoice.</param>
        /// <param name="id">Parent primary key.</param>
        public static async Task<bool> IsStoredDraftAsync(IDbConnection cn, IDbTransaction transaction, string tableName, int id)
        {
            const string sql = "SELECT `Status` FROM `{0}` WHERE `Id` = @Id;";
            // Backticks in the table name are doubled so it stays one quoted identifier. A missing
            // row gives a null status, which counts as not a draft.
            var status = await cn.ExecuteScalarAsync<int?>(string.Format(sql, tableName?.Replace("`", "``")), new { Id = id }, transaction);
            return status == 1;
        }

        /// <summary>
        /// Logs the creation entry for a document that was created from a draft.
        /// </summary>
        public static Task LogCreatedFromDraftAsync(IDbConnection cn, IDbTransaction transaction,
            string refType, int refTrId, string documentText, int userId)
        {
            return LogAsync(cn, transaction, refType, refTrId, "Created", documentText + " created from draft.", userId);
        }

        /// <summary>Returns all log entries for a document, most recent first.</summary>
        public static async Task<List<ActivityLog>> GetLogAsync(IDbConnection cn, string refType, int refTrId)
        {
            // Entries that share a CreatedAt fall back to Id DESC, so the insert order still
            // decides which comes first.
            const string sql = @"
SELECT al.`Id`, al.`RefType`, al.`RefTrId`, al.`Action`, al.`Description`, al.`UserId`, al.`CreatedAt`,
       u.`Name` AS UserName
FROM `TblActivityLog` al
LEFT JOIN `TblAppUser` u ON al.`UserId` = u.`Id`
WHERE al.`RefType` = @RefType AND al.`RefTrId` = @RefTrId
ORDER BY al.`CreatedAt` DESC, al.`Id` DESC;";

            var result = await cn.QueryAsync<ActivityLog>(sql, new { RefType = refType, RefTrId = refTrId });
            return result.ToList();
        }

        /// <summary>
        /// Creator/modifier audit info for a document. Without any log entries
        /// the names are looked up from the given user ids. Otherwise the creator
        /// comes from the first Created/CreatedFromEstimate/Imported/Copied entry
        /// (else the first log entry), and the last modifier from the most recent
        /// Modified entry.
        /// </summary>
        public static async Task<DocumentAuditInfo> GetAuditInfoAsync(IDbConnection cn,
            string refType, int refTrId, int? addUserId, int? modifyUserId)
        {
            var hasLog = await cn.ExecuteScalarAsync<bool>(
                "SELECT EXISTS(SELECT 1 FROM `TblActivityLog` WHERE `RefType` = @RefType AND `RefTrId` = @RefTrId);",
                new { RefType = refType, RefTrId = refTrId });
            if (!hasLog)
            {
                // The lifted comparison drops null and non-positive ids. Distinct keeps one id
                // when the creator and the modifier are the same user.
                var userIds = new[] { addUserId, modifyUserId }
                    .Where(i => i > 0).Select(i => i!.Value).Distinct().ToArray();
                // With no ids the lookup is skipped, so no query is sent with an empty IN list.
                var names = userIds.Length == 0
                    ? new Dictionary<int, string>()
                    : (await cn.QueryAsync<(int Id, string Name)>(
                            "SELECT `Id`, `Name` FROM `TblAppUser` WHERE `Id` IN @Ids;", new { Ids = userIds })
                      ).ToDictionary(u => u.Id, u => u.Name);

                return new DocumentAuditInfo
                {
                    CreatedByName = addUserId.HasValue && names.TryGetValue(addUserId.Value, out var createName) ? createName : null,
                    ModifiedByName = modifyUserId.HasValue && names.TryGetValue(modifyUserId.Value, out var modifiedName) ? modifiedName : null
                };
            }

            // In the first query the IN test sorts as 1 or 0 DESC, so the lowest-Id creation-type
            // entry wins; without one, the lowest-Id entry of any action does. The second query
            // takes the newest Modified entry by Id.
            const string sql = @"
SELECT u.`Name` AS CreatedByName, al.`CreatedAt`
FROM `TblActivityLog` al
LEFT JOIN `TblAppUser` u ON al.`UserId` = u.`Id`
WHERE al.`RefType` = @RefType AND al.`RefTrId` = @RefTrId
ORDER BY (al.`Action` IN ('Created', 'CreatedFromEstimate', 'Imported', 'Copied')) DESC, al.`Id`
LIMIT 1;

SELECT u.`Name` AS ModifiedByName, al.`CreatedAt` AS ModifiedAt
FROM `TblActivityLog` al
LEFT JOIN `TblAppUser` u ON al.`UserId` = u.`Id`
WHERE al.`RefType` = @RefType AND al.`RefTrId` = @RefTrId AND al.`Action` = 'Modified'
ORDER BY al.`Id` DESC
LIMIT 1;";

            using var multi = await cn.QueryMultipleAsync(sql, new { RefType = refType, RefTrId = refTrId });
            // Result sets are read in query order. With no Modified entry, ModifiedByName and
            // ModifiedAt stay null.
            var info = await multi.ReadFirstOrDefaultAsync<DocumentAuditInfo>() ?? new DocumentAuditInfo();
            var modified = await multi.ReadFirstOrDefaultAsync<DocumentAuditInfo>();
            info.ModifiedByName = modified?.ModifiedByName;
            info.ModifiedAt = modified?.ModifiedAt;
            return info;
        }

        /// <summary>Inserts a log row using a fresh connection (for single-entity module managers).</summary>
        public static async Task LogStandaloneAsync(ITenantContext tenantContext,
            string refType, int refTrId, string action, string description, int userId)
        {
            // This connection is its own, so the row commits at once, apart from any transaction
            // the caller holds.
            using var cn = new MySqlConnection(DbConnectionSecurity.Secure(tenantContext.ConnectionString));
            await cn.OpenAsync();

            const string sql = @"
INSERT INTO `TblActivityLog` (`RefType`, `RefTrId`, `Action`, `Description`, `UserId`, `CreatedAt`)
VALUES (@RefType, @RefTrId, @Action, @Description, @UserId, UTC_TIMESTAMP());";

            await cn.ExecuteAsync(sql, new { RefType = refType, RefTrId = refTrId, Action = action, Description = description, UserId = userId });
        }
    }
}
