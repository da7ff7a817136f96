/*
 * Adds or updates an item after turning a category name, an optional sub category name and a unit
 * code into ids, finding each row in the tenant database or inserting it when absent, then hands
 * the item to the inherited AddAsync or UpdateAsync. The category is resolved first because the
 * sub category lookup is scoped by the resolved CatId. Each resolver opens its own connection and
 * runs outside any transaction, so a category, sub category or unit it inserts stays even if the
 * later add or update fails. A positive id already on the item always wins over the name or code
 * given for it.
 */
using System;
using System.Threading.Tasks;
using Dapper;
using MySqlConnector;
using FiscalApp.Lib.MySqlLib;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models.CommonModels;
using FiscalApp.Models.MasterModels;

namespace FiscalApp.Lib.Repositories.MasterRep
{
    public class ItemImportAwareRepository : ItemRepository
    {
        /// <summary>
        /// Kept so each resolver can build its own connection from the tenant's connection string;
        /// the same context is also passed to the base class.
        /// </summary>
        private readonly ITenantContext _tenantContext;

        public ItemImportAwareRepository(
            ITenantContext tenantContext,
            IMasterRepository<Unit> unitRepo)
            : base(tenantContext, unitRepo)
        {
            _tenantContext = tenantContext;
        }

        public async Task<bool> AddWithAutoResolveAsync(Item model, string categoryName, string unitCode, string subCategoryName = null)
        {
            // A CatId below 1 is passed as null so the name is used instead; if the name is also
            // blank the resolver returns null and .Value throws InvalidOperationException before
            // anything is saved.
            model.CatId = (await ResolveOrCreateCategoryAsync(categoryName, model.CatId >= 1 ? model.CatId : null)).Value;
            // On add no item id is passed, so a blank sub category name always leaves SubCatId
            // null.
            model.SubCatId = await ResolveOrCreateSubCategoryAsync(model.CatId, subCategoryName);
            // A positive BaseUnitId is kept as is; otherwise unitCode is looked up or inserted,
            // and a blank code throws.
            model.BaseUnitId = await ResolveOrCreateUnitAsync(unitCode, model.BaseUnitId);
            return await AddAsync(model);
        }

        public async Task<bool> UpdateWithAutoResolveAsync(Item model, string categoryName, string unitCode, string subCategoryName = null)
        {
            model.CatId = (await ResolveOrCreateCategoryAsync(categoryName, model.CatId >= 1 ? model.CatId : null)).Value;
            // Passing the item id lets a blank sub category name keep the item's current sub
            // category, but only if it belongs to the category just resolved.
            model.SubCatId = await ResolveOrCreateSubCategoryAsync(model.CatId, subCategoryName, keepFromItemId: model.ItemId);
            model.BaseUnitId = await ResolveOrCreateUnitAsync(unitCode, model.BaseUnitId);
            return await UpdateAsync(model);
        }

        /// <summary>
        /// Resolves a sub category to the "TblItemSubCategory" id of a name scoped to the given category,
        /// creating the row when it does not exist. A blank name resolves to null, unless the item being
        /// updated already has a sub category of that category: then that sub category is kept.
        /// </summary>
        private async Task<int?> ResolveOrCreateSubCategoryAsync(int catId, string subCategoryName, int? keepFromItemId = null)
        {
            // The connection is opened before the blank-name check, so even the early null return
            // below opens one.
            await using var cn = new MySqlConnection(DbConnectionSecurity.Secure(_tenantContext.ConnectionString));
            await cn.OpenAsync();


            if (string.IsNullOrWhiteSpace(subCategoryName))
            {
                // The pattern is true for null as well as for zero or negative ids, so only a real
                // item id reaches the keep query.
                if (keepFromItemId is not > 0) return null;

                // The join on CatId returns null when the item has no sub category or its sub
                // category belongs to another category, so moving an item to a new category clears
                // it.
                return await cn.ExecuteScalarAsync<int?>(
                    @"SELECT i.`SubCatId` FROM `TblItem` i
                      INNER JOIN `TblItemSubCategory` s ON s.`Id` = i.`SubCatId` AND s.`CatId` = @CatId
                      WHERE i.`ItemId` = @ItemId;",
                    new { CatId = catId, ItemId = keepFromItemId });
            }

            // The trimmed name is used for both lookup and insert, so " Cans " finds an existing
            // "Cans" row.
            string name = subCategoryName.Trim();

            // The length limit is checked after trimming, so surrounding spaces do not count
            // toward the 150.
            if (name.Length > 150)
                throw new InvalidOperationException($"Sub category '{name}' is longer than 150 characters.");

            int? existingId = await cn.ExecuteScalarAsync<int?>(
                "SELECT `Id` FROM `TblItemSubCategory` WHERE `CatId` = @CatId AND `Name` = @Name LIMIT 1;",
                new { CatId = catId, Name = name });
            if (existingId.HasValue)
                return existingId;

            // The INSERT returns no rows, so the scalar read is the id from LAST_INSERT_ID on this
            // same connection.
            int newId = await cn.ExecuteScalarAsync<int>(
                "INSERT INTO `TblItemSubCategory` (`CatId`, `Name`, `IsActive`) VALUES (@CatId, @Name, 1); SELECT LAST_INSERT_ID();",
                new { CatId = catId, Name = name });
            return newId;
        }

        private async Task<int?> ResolveOrCreateCategoryAsync(string categoryName, int? existingCatId)
        {
            // Callers already map ids below 1 to null, so this returns only a positive id and
            // skips the database.
            if (existingCatId.HasValue && existingCatId.Value > 0) return existingCatId;
            // A null result here makes the callers' .Value throw.
            if (string.IsNullOrWhiteSpace(categoryName)) return null;

            await using var cn = new MySqlConnection(DbConnectionSecurity.Secure(_tenantContext.ConnectionString));
            await cn.OpenAsync();

            // Unlike sub categories, the category name is neither trimmed nor length-checked, and
            // the lookup is not scoped.
            const string sql = "SELECT `Id` FROM `TblItemCategory` WHERE `Name` = @Name LIMIT 1;";
            int? existingId = await cn.ExecuteScalarAsync<int?>(
                sql,
                new { Name = categoryName });
            
            if (existingId.HasValue) return existingId;

            // SqlQuery is inherited state shared with the base helpers; it is overwritten twice in
            // this method and holds the insert text afterwards.
            SqlQuery =
                """SELECT * FROM TblPreference LIMIT 1""";

            // The preference row is read through the inherited helper, not through cn; a new
            // category takes its asset, income and COGS account ids from it.
            var preference = await GetDataSingleAsync<Preference>(SqlQuery);

            // Without a preference row no category is inserted and the add or update stops here.
            if (preference == null)
                throw new Exception("Invalid preference");

            SqlQuery =
                """
                INSERT INTO `TblItemCategory`
                (`Name`, `Description`, `AccIdAsset`, `AccIdIncome`, `AccIdCogs`)
                VALUES
                (@Name, @Description, @AccIdAsset, @AccIdIncome, @AccIdCogs);SELECT LAST_INSERT_ID();
                """;

            // The name is stored as the description too.
            int newId = await cn.ExecuteScalarAsync<int>(SqlQuery, new
            {
                Name = categoryName,
                Description = categoryName,
                AccIdAsset = preference.AccIdAsset,
                AccIdIncome = preference.AccIdIncome,
                AccIdCogs = preference.AccIdCogs
            });

            return newId;
        }

        private async Task<int> ResolveOrCreateUnitAsync(string unitCode, int existingUnitId)
        {
            // Zero or a negative id falls through to the code lookup.
            if (existingUnitId > 0) return existingUnitId;
            // This throws before a connection is opened.
            if (string.IsNullOrWhiteSpace(unitCode))
                throw new InvalidOperationException("Item has no unit specified.");

            await using var cn = new MySqlConnection(DbConnectionSecurity.Secure(_tenantContext.ConnectionString));
            await cn.OpenAsync();

            const string findSql = "SELECT `Id` FROM `TblUnits` WHERE `Code` = @Code LIMIT 1;";
            int? unitId = await cn.ExecuteScalarAsync<int?>(findSql, new { Code = unitCode });
            if (unitId.HasValue) return unitId.Value;

            // A new unit gets its code as both Code and Name and is created active.
            const string insertSql = @"INSERT INTO `TblUnits` (`Code`, `Name`, `IsActive`) VALUES (@Code, @Code, 1); SELECT LAST_INSERT_ID();";
            int newUnitId = await cn.ExecuteScalarAsync<int>(insertSql, new { Code = unitCode });
            return newUnitId;
        }
    }
}
