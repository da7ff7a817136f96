/*
 * Lists, searches, creates, updates, toggles and deletes projects, each optionally linked to a
 * client. The main reads LEFT JOIN TblClient to fill ClientName, so projects without a client
 * still appear. Add and update first validate the trimmed name for uniqueness and check that the
 * dates are in order. They then pass the whole model as Dapper parameters, so every @name in the
 * SQL is taken from a model property of that name. SearchAsync returns active projects whose text
 * columns match, capped by the limit.
 */
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models.MasterModels;

namespace FiscalApp.Lib.Repositories.MasterRep
{
    /// <summary>
    /// Repository for Project entity with Dapper.
    /// </summary>
    public class ProjectRepository(ITenantContext tenantContext) : MasterBase(tenantContext), IProjectRepository
    {
        public async Task<IEnumerable<Project>> GetAllAsync()
        {
            // With the LEFT JOIN, ClientName comes back null when ClientId matches no client.
            SqlQuery = @"
SELECT p.`Id`, p.`Name`, p.`Code`,p.RegionalName,p.ContactPerson,p.ContactNumber, p.`ClientId`, p.`StartDate`, p.`EndDate`, p.`IsActive`, p.`Note`,
       c.`ClientName`
FROM `TblProject` p
LEFT JOIN `TblClient` c ON p.`ClientId` = c.`Id`
ORDER BY p.`Name` ASC;";
            return await GetDataListAsync<Project>(SqlQuery);
        }

        public async Task<IEnumerable<Project>> GetActiveAsync()
        {
            SqlQuery = @"
SELECT p.`Id`, p.`Name`, p.`Code`,p.RegionalName,p.ContactPerson,p.ContactNumber, p.`ClientId`, p.`StartDate`, p.`EndDate`, p.`IsActive`, p.`Note`,
       c.`ClientName`
FROM `TblProject` p
LEFT JOIN `TblClient` c ON p.`ClientId` = c.`Id`
WHERE p.`IsActive` = 1
ORDER BY p.`Name` ASC;";
            return await GetDataListAsync<Project>(SqlQuery);
        }

        public async Task<Project?> GetByIdAsync(int id)
        {
            SqlQuery = @"
SELECT p.`Id`, p.`Name`, p.`Code`,p.RegionalName,p.ContactPerson,p.ContactNumber, p.`ClientId`, p.`StartDate`, p.`EndDate`, p.`IsActive`, p.`Note`,
       c.`ClientName`
FROM `TblProject` p
LEFT JOIN `TblClient` c ON p.`ClientId` = c.`Id`
WHERE p.`Id` = @Id;";
            return await GetDataSingleAsync<Project>(SqlQuery, new { Id = id });
        }

        public async Task<bool> AddAsync(Project model)
        {
            // Validation throws before the insert and stores the trimmed name back on the model.
            await ValidateAndOptimizeModelAsync(model);

            SqlQuery = @"
INSERT INTO `TblProject` (`Name`,RegionalName, `Code`, `ClientId`,ContactPerson,ContactNumber, `StartDate`, `EndDate`, `IsActive`, `Note`,UserIdAdd )
VALUES (@Name,@RegionalName, @Code, @ClientId,@ContactPerson,@ContactNumber, @StartDate, @EndDate, @IsActive, @Note,@UserIdAdd );";

            // Dapper reads each @ parameter from the model property of the same name, including
            // UserIdAdd. Id is not inserted.
            var affected = await ExecuteAsync(SqlQuery, model);
            return affected > 0;
        }

        public async Task<bool> UpdateAsync(Project model)
        {
            await ValidateAndOptimizeModelAsync(model);

            SqlQuery = @"
UPDATE `TblProject`
SET `Name` = @Name,RegionalName=@RegionalName,ContactPerson=@ContactPerson,ContactNumber=@ContactNumber, `Code` = @Code, `ClientId` = @ClientId,
    `StartDate` = @StartDate, `EndDate` = @EndDate, `IsActive` = @IsActive, `Note` = @Note,UserIdModify = @UserIdModify 
WHERE `Id` = @Id;";

            // Only UserIdModify is written on update, so the UserIdAdd stored at insert is kept.
            var affected = await ExecuteAsync(SqlQuery, model);
            return affected > 0;
        }

        public async Task<bool> DeleteAsync(int id)
        {
            SqlQuery = @"DELETE FROM `TblProject` WHERE `Id` = @Id;";
            var affected = await ExecuteAsync(SqlQuery, new { Id = id });
            return affected > 0;
        }

        public async Task<bool> ToggleStatusAsync(int id, bool isActive)
        {
            SqlQuery = @"UPDATE `TblProject` SET `IsActive` = @IsActive WHERE `Id` = @Id;";
            // The bool is sent as 1 or 0.
            var affected = await ExecuteAsync(SqlQuery, new { Id = id, IsActive = isActive ? 1 : 0 });
            return affected > 0;
        }

        public async Task<bool> ValidateAndOptimizeModelAsync(Project model)
        {
            // A null name becomes empty so that the required check rejects it.
            model.Name = model.Name?.Trim() ?? string.Empty;

            if (string.IsNullOrWhiteSpace(model.Name))
                throw new InvalidOperationException("Project name is required.");

            // Unique name check
            SqlQuery = @"SELECT COUNT(*) FROM `TblProject` WHERE `Name` = @Name AND `Id` <> @Id;";
            // Excluding the project's own Id lets an update keep its name.
            var count = await ExecuteScalarAsync<int>(SqlQuery, new { model.Name, Id = model.Id });

            if (count > 0)
                throw new InvalidOperationException($"A project named '{model.Name}' already exists.");

            // StartDate cannot be after EndDate
            if (model.StartDate.HasValue && model.EndDate.HasValue && model.EndDate < model.StartDate)
                throw new InvalidOperationException("End date cannot be earlier than start date.");

            return true;
        }
        public async Task<IEnumerable<Project>> SearchAsync(string? searchQuery, int limit)
        {
            // Null, empty and whitespace-only text all fall through to the default list.
            if (string.IsNullOrWhiteSpace(searchQuery))
            {
                // Default view: Top N active projects
                var defaultSql = @"
                SELECT *
                FROM TblProject
                WHERE IsActive = 1
                ORDER BY Id DESC
                LIMIT @Limit;";

                // Newest ids come first. SELECT * has no client join, so ClientName is not filled
                // on these results.
                return await GetDataListAsync<Project>(defaultSql, new { Limit = limit });
            }

            // The text is wrapped in % on both sides to match anywhere in a column. Any % or _ the
            // user types keeps its LIKE wildcard meaning.
            var like = $"%{searchQuery}%";

            var sql = @"
            SELECT *
            FROM TblProject
            WHERE IsActive = 1               
              AND (Name  LIKE @SearchText 
                    OR RegionalName  LIKE @SearchText 
                    OR Code LIKE @SearchText 
                    OR ContactPerson LIKE @SearchText 
                    OR ContactNumber LIKE @SearchText)
            ORDER BY Name  ASC
            LIMIT @Limit;";

            // Matches are returned in name order and cut off after limit rows.
            return await GetDataListAsync<Project>(sql, new { SearchText = like, Limit = limit });
        }
    }
}
