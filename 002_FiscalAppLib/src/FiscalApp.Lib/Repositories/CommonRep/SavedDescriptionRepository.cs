using FiscalApp.Lib.MySqlLib;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models.CommonModels;

namespace FiscalApp.Lib.Repositories.CommonRep
{
    /// <summary>
    /// Tenant-wide, deduplicated catalog of commonly used description phrases
    /// (<c>TblSavedDescription</c>).
    /// </summary>
    public class SavedDescriptionRepository : MasterBase, ISavedDescriptionRepository
    {
        /// <summary>
        /// Max length of one saved phrase; longer input is refused.
        /// </summary>
        public const int MaxLength = 500;

        public SavedDescriptionRepository(ITenantContext tenantContext) : base(tenantContext) { }

        public async Task<IEnumerable<SavedDescription>> GetAllAsync()
        {
            // Most-used first; ties go to the most recent use, and CreatedAt stands in for rows
            // never used. Capped at 1000 rows.
            SqlQuery = @"
SELECT * FROM `TblSavedDescription`
ORDER BY `UseCount` DESC, COALESCE(`LastUsedAt`, `CreatedAt`) DESC
LIMIT 1000;";

            return await GetDataListAsync<SavedDescription>(SqlQuery);
        }

        /// <summary>
        /// Inserts the phrase if the tenant doesn't already have it (the UNIQUE key on
        /// <c>Text</c> blocks duplicates), then returns the existing-or-new row. Throws on
        /// empty text or text longer than <see cref="MaxLength"/> characters.
        /// </summary>
        public async Task<SavedDescription> SaveAsync(string text, int userId)
        {
            // Null is treated as empty, and the length limit applies after trimming.
            text = (text ?? "").Trim();
            if (text.Length == 0)
                throw new InvalidOperationException("Enter a description to save.");
            if (text.Length > MaxLength)
                throw new InvalidOperationException($"A description cannot be longer than {MaxLength} characters.");

            // The no-op update turns a duplicate Text into success without an error. The existing
            // row keeps its UseCount and UserIdAdd.
            SqlQuery = @"
INSERT INTO `TblSavedDescription` (`Text`, `UserIdAdd`) VALUES (@Text, @UserId)
ON DUPLICATE KEY UPDATE `Id` = `Id`;";

            // A userId of 0 or less is stored as NULL.
            await ExecuteAsync(SqlQuery, new { Text = text, UserId = userId <= 0 ? (int?)null : userId });

            // Re-read by Text because for a duplicate the insert yields no new id; this returns
            // the existing row.
            SqlQuery = @"SELECT * FROM `TblSavedDescription` WHERE `Text` = @Text;";
            return await GetDataSingleAsync<SavedDescription>(SqlQuery, new { Text = text })
                   ?? throw new InvalidOperationException("Failed to save the description.");
        }

        /// <summary>Bumps the usage count (and last-used stamp) when a phrase is picked into a document.</summary>
        public async Task MarkUsedAsync(int id)
        {
            // An unknown id matches no row and changes nothing.
            SqlQuery = @"UPDATE `TblSavedDescription` SET `UseCount` = `UseCount` + 1, `LastUsedAt` = UTC_TIMESTAMP() WHERE `Id` = @Id;";
            await ExecuteAsync(SqlQuery, new { Id = id });
        }

        public async Task<bool> DeleteAsync(int id)
        {
            SqlQuery = @"DELETE FROM `TblSavedDescription` WHERE `Id` = @Id;";
            // False when no row had that id.
            return await ExecuteAsync(SqlQuery, new { Id = id }) > 0;
        }
    }
}
