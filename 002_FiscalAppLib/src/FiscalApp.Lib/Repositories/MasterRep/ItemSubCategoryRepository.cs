/*
 * Stores and reads item sub categories, each owned by a parent category. All read queries extend
 * one shared select that joins the category name and counts the items pointing at each sub
 * category. Add and update first run ValidateAndOptimizeModelAsync, which trims the text fields,
 * checks the name and the parent category, and enforces name uniqueness within that category.
 * Update and delete also refuse changes that would break items still linked to the sub category.
 * Every method sets the inherited SqlQuery and then runs it through the base class helpers.
 * Failures are thrown as InvalidOperationException.
 */
using Dapper;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models.MasterModels;

namespace FiscalApp.Lib.Repositories.MasterRep
{
    /// <summary>
    /// Repository for ItemSubCategory with Dapper.
    /// </summary>
    public class ItemSubCategoryRepository(ITenantContext tenantContext) : MasterBase(tenantContext), IItemSubCategoryRepository
    {
        /// <summary>
        /// The INNER JOIN drops any sub category whose CatId has no matching category row from
        /// every read. ItemCount is a correlated count: three TblItem rows with SubCatId 5 give
        /// ItemCount 3 on row 5.
        /// </summary>
        private const string SelectSql = @"
SELECT s.`Id`, s.`CatId`, s.`Name`, s.`RegionalName`, s.`Description`, s.`IsActive`,
       c.`Name` AS CatName,
       (SELECT COUNT(*) FROM `TblItem` i WHERE i.`SubCatId` = s.`Id`) AS ItemCount
FROM `TblItemSubCategory` s
INNER JOIN `TblItemCategory` c ON c.`Id` = s.`CatId`";

        public async Task<IEnumerable<ItemSubCategory>> GetAllAsync()
        {
            // Sorting by category name first groups the sub categories under their parents.
            SqlQuery = $@"{SelectSql} ORDER BY c.`Name`, s.`Name`;";
            return await GetDataListAsync<ItemSubCategory>(SqlQuery);
        }

        public async Task<IEnumerable<ItemSubCategory>> GetActiveAsync()
        {
            // Uses the same ordering as GetAllAsync, with inactive rows filtered out.
            SqlQuery = $@"{SelectSql} WHERE s.`IsActive` = 1 ORDER BY c.`Name`, s.`Name`;";
            return await GetDataListAsync<ItemSubCategory>(SqlQuery);
        }

        public async Task<IEnumerable<ItemSubCategory>> GetByCategoryAsync(int catId, bool activeOnly)
        {
            // When @ActiveOnly is 0 the OR is already true, so the status filter is skipped. When
            // it is 1, only active rows pass. Sorting is by sub category name alone because every
            // row here shares one category.
            SqlQuery = $@"{SelectSql} WHERE s.`CatId` = @CatId AND (@ActiveOnly = 0 OR s.`IsActive` = 1) ORDER BY s.`Name`;";
            // The bool is sent as 1 or 0 so the SQL comparison with 0 is numeric.
            return await GetDataListAsync<ItemSubCategory>(SqlQuery, new { CatId = catId, ActiveOnly = activeOnly ? 1 : 0 });
        }

        public async Task<ItemSubCategory?> GetByIdAsync(int id)
        {
            SqlQuery = $@"{SelectSql} WHERE s.`Id` = @Id;";
            return await GetDataSingleAsync<ItemSubCategory>(SqlQuery, new { Id = id });
        }

        public async Task<bool> AddAsync(ItemSubCategory model)
        {
            // Validation runs before the insert and changes the model in place, so the trimmed and
            // nulled values are the ones stored.
            await ValidateAndOptimizeModelAsync(model);

            SqlQuery = @"
INSERT INTO `TblItemSubCategory` (`CatId`, `Name`, `RegionalName`, `Description`, `IsActive`)
VALUES (@CatId, @Name, @RegionalName, @Description, @IsActive);";

            // Id is not part of the insert column list.
            var affected = await ExecuteAsync(SqlQuery, new
            {
                model.CatId,
                model.Name,
                model.RegionalName,
                model.Description,
                model.IsActive
            });

            return affected > 0;
        }

        public async Task<bool> UpdateAsync(ItemSubCategory model)
        {
            // The uniqueness check inside validation excludes model.Id, so an unchanged name does
            // not count as a clash with its own row.
            await ValidateAndOptimizeModelAsync(model);

            SqlQuery = @"SELECT `CatId` FROM `TblItemSubCategory` WHERE `Id` = @Id;";
            // Reading the value as int? lets a missing row be told apart from a real category id.
            var currentCatId = await ExecuteScalarAsync<int?>(SqlQuery, new { Id = model.Id });
            if (currentCatId == null) throw new InvalidOperationException("Sub category not found.");

            // An item keeps the category of its sub category, so moving a sub category between
            // categories is only safe while nothing references it.
            if (currentCatId != model.CatId)
            {
                // Items are counted only when the category actually changes. A rename or status
                // change within the same category skips this check.
                SqlQuery = @"SELECT COUNT(*) FROM `TblItem` WHERE `SubCatId` = @Id;";
                var usage = await ExecuteScalarAsync<int>(SqlQuery, new { Id = model.Id });
                if (usage > 0)
                    throw new InvalidOperationException("This sub category is used by items, so it cannot be moved to another category.");
            }

            SqlQuery = @"
UPDATE `TblItemSubCategory`
SET `CatId` = @CatId, `Name` = @Name, `RegionalName` = @RegionalName, `Description` = @Description, `IsActive` = @IsActive
WHERE `Id` = @Id;";

            var affected = await ExecuteAsync(SqlQuery, new
            {
                model.Id,
                model.CatId,
                model.Name,
                model.RegionalName,
                model.Description,
                model.IsActive
            });

            return affected > 0;
        }

        public async Task<bool> ToggleStatusAsync(int id, bool isActive)
        {
            // No usage check applies here, so a sub category that items still use can be
            // deactivated. This is the route the delete error message points to.
            SqlQuery = @"UPDATE `TblItemSubCategory` SET `IsActive` = @IsActive WHERE `Id` = @Id;";
            var affected = await ExecuteAsync(SqlQuery, new { Id = id, IsActive = isActive });
            return affected > 0;
        }

        public async Task<bool> DeleteAsync(int id)
        {
            // Deleting a sub category that items still reference would orphan those items
            SqlQuery = @"SELECT COUNT(*) FROM `TblItem` WHERE `SubCatId` = @Id;";
            // The usage count and the delete below run as two separate statements.
            var usage = await ExecuteScalarAsync<int>(SqlQuery, new { Id = id });
            if (usage > 0)
                throw new InvalidOperationException($"This sub category is used by {usage} item(s), so it cannot be deleted. Mark it inactive instead.");

            SqlQuery = @"DELETE FROM `TblItemSubCategory` WHERE `Id` = @Id;";
            var affected = await ExecuteAsync(SqlQuery, new { Id = id });
            return affected > 0;
        }

        public async Task<bool> ValidateAndOptimizeModelAsync(ItemSubCategory model)
        {
            // A null name becomes empty so that the required-name check below rejects it.
            model.Name = model.Name?.Trim() ?? string.Empty;
            // Whitespace-only optional text is stored as NULL. For example, "   " becomes null and
            // " Herbal " becomes "Herbal".
            model.RegionalName = string.IsNullOrWhiteSpace(model.RegionalName) ? null : model.RegionalName.Trim();
            model.Description = string.IsNullOrWhiteSpace(model.Description) ? null : model.Description.Trim();

            if (string.IsNullOrWhiteSpace(model.Name))
                throw new InvalidOperationException("Sub category name is required.");

            // The length is measured after trimming, so surrounding spaces do not count toward the
            // 150 limit.
            if (model.Name.Length > 150)
                throw new InvalidOperationException("Sub category name can be at most 150 characters.");

            // A CatId of 0, or an id with no row, gives a count of 0 and the "select the category"
            // error.
            SqlQuery = @"SELECT COUNT(*) FROM `TblItemCategory` WHERE `Id` = @CatId;";
            var catCount = await ExecuteScalarAsync<int>(SqlQuery, new { model.CatId });

            if (catCount == 0)
                throw new InvalidOperationException("Select the category this sub category belongs to.");

            // The name only has to be unique within its category, so two different categories may both own a
            // sub category called "Tea"
            SqlQuery = @"SELECT COUNT(*) FROM `TblItemSubCategory` WHERE `CatId` = @CatId AND `Name` = @Name AND `Id` <> @Id;";
            // Excluding the row's own Id keeps an update from clashing with itself.
            var count = await ExecuteScalarAsync<int>(SqlQuery, new { model.CatId, model.Name, model.Id });

            if (count > 0)
                throw new InvalidOperationException($"This category already has a sub category named '{model.Name}'.");

            // Reaching this line always means success, because every failure is thrown as an
            // exception.
            return true;
        }
    }
}
