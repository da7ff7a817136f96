/*
 * Stores voucher types together with their custom field configs and their default subject and
 * terms. Add and Update first normalize and validate the model through
 * ValidateAndOptimizeModelAsync. They then write the type row and replace its child rows inside
 * one transaction via SyncCustomFieldsAsync and SyncDefaultDataAsync, which both delete and then
 * reinsert. GetByIdAsync rebuilds the same three pieces with separate queries. Delete refuses
 * types whose stored IsUserDefined is false, and status toggling is not supported.
 */
using System.Data;
using Dapper;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models;
using FiscalApp.Models.MasterModels;

namespace FiscalApp.Lib.Repositories.MasterRep;

/// <summary>
/// Master repository for Voucher Types.
/// Implements IMasterRepository and manages all Voucher Type CRUD operations.
/// Custom fields and default data are synced within the transaction of Add and Update.
/// </summary>
public class VoucherTypeRepository : MasterBase, IVoucherTypeRepository, IMasterRepository<VoucherType>
{
    public VoucherTypeRepository(ITenantContext tenantContext) : base(tenantContext) { }

    #region Public Methods (IMasterRepository)

    public async Task<bool> AddAsync(VoucherType model)
    {
        // Validation trims Name and upper-cases Code on the model itself, so the insert stores the
        // normalized values. Its duplicate-code query runs outside the transaction opened below.
        await ValidateAndOptimizeModelAsync(model);

        using (var cn = this.DapperConnection())
        {
            if (cn.State == ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                // Id is not inserted. The generated key comes back through LAST_INSERT_ID() in the
                // same batch.
                this.SqlQuery = @"
INSERT INTO `TblVoucherType`
(`Name`, `Code`, `Description`, `IsUserDefined`, `PrefixString`, `SufixLength`, `AccountPostingMethod`)
VALUES
(@Name, @Code, @Description, @IsUserDefined, @PrefixString, @SufixLength, @AccountPostingMethod);
SELECT LAST_INSERT_ID();";

                // Types added through this path are always user defined
                model.IsUserDefined = true;

                int newId = await cn.ExecuteScalarAsync<int>(
                    this.SqlQuery,
                    new { model.Name, model.Code, model.Description, model.IsUserDefined, model.PrefixString, model.SufixLength, model.accountPostingMethod },
                    transaction
                );

                // Id must be set before the sync helpers run, because both of them key the child
                // rows on model.Id.
                model.Id = newId;

                // Custom fields and default data are replaced in the same transaction as the type
                // row, so a failure in either one undoes the insert too.
                await SyncCustomFieldsAsync(cn, transaction, model);
                await SyncDefaultDataAsync(cn, transaction, model);

                transaction.Commit();
                return newId > 0;
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
        }
    }

    public async Task<bool> DeleteAsync(int id)
    {
        // Prevent deletion of built-in types
        this.SqlQuery = "SELECT `IsUserDefined` FROM `TblVoucherType` WHERE `Id` = @Id;";
        // The check and the delete are separate statements with no transaction. Deletion goes
        // ahead only when the stored IsUserDefined reads true.
        bool isUserDefined = await this.ExecuteScalarAsync<bool>(this.SqlQuery, new { Id = id });

        if (!isUserDefined)
            throw new InvalidOperationException("Built-in voucher types cannot be deleted.");

        this.SqlQuery = "DELETE FROM `TblVoucherType` WHERE `Id` = @Id;";
        return await ExecuteAsync(this.SqlQuery, new { Id = id }) > 0;
    }

    /// <summary>Returns all voucher types.</summary>
    public async Task<IEnumerable<VoucherType>> GetActiveAsync()
    {
        // This returns the same list as GetAllAsync, since the selected columns carry no status
        // flag.
        return await GetAllAsync();
    }

    public async Task<IEnumerable<VoucherType>> GetAllAsync()
    {
        this.SqlQuery = @"
SELECT `Id`, `Name`, `Code`, `Description`, `IsUserDefined`, `PrefixString`, `SufixLength`, `AccountPostingMethod`
FROM `TblVoucherType`
ORDER BY `Name` ASC;";
        return await this.GetDataListAsync<VoucherType>(this.SqlQuery);
    }

    /// <summary>
    /// Returns a single voucher type by ID with its custom fields and default data populated.
    /// </summary>
    public async Task<VoucherType?> GetByIdAsync(int id)
    {
        this.SqlQuery = @"
SELECT `Id`, `Name`, `Code`, `Description`, `IsUserDefined`, `PrefixString`, `SufixLength`, `AccountPostingMethod`
FROM `TblVoucherType`
WHERE `Id` = @Id;";

        // A missing type returns null straight away, and both child queries are skipped.
        VoucherType? vt = await this.GetDataSingleAsync<VoucherType>(this.SqlQuery, new { Id = id });
        if (vt == null) return null;

        // Populate custom fields
        this.SqlQuery = @"
SELECT `VchTypeId`, `FieldKey`, `FieldLabel`, `DataType`, `DefaultValue`, `Data`, `IsOptional`
FROM `TblVoucherTypeCustomFieldConfig`
WHERE `VchTypeId` = @Id
ORDER BY `FieldLabel` ASC;";
        // Custom fields are ordered by label. The list is empty, not null, when the type has none.
        vt.CustomFields = (await this.GetDataListAsync<VoucherTypeCustomFieldConfig>(this.SqlQuery, new { Id = id })).ToList();

        // Populate default data
        this.SqlQuery = @"
SELECT `VchTypeId`, `Subject`, `Terms`
FROM `TblVoucherTypeDefaultData`
WHERE `VchTypeId` = @Id;";
        // DefaultData stays null when the type has no default data row.
        vt.DefaultData = await this.GetDataSingleAsync<VoucherTypeDefaultData>(this.SqlQuery, new { Id = id });

        return vt;
    }

    /// <summary>
    /// The method is not async, so the exception is thrown at the call itself rather than stored in
    /// a returned task.
    /// </summary>
    public Task<bool> ToggleStatusAsync(int id, bool isActive)
    {
        throw new NotSupportedException("Voucher types do not support status toggling.");
    }

    public async Task<bool> UpdateAsync(VoucherType model)
    {
        await ValidateAndOptimizeModelAsync(model);

        using (var cn = this.DapperConnection())
        {
            if (cn.State == ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                // IsUserDefined is left out of the SET list, so an update cannot turn a built-in
                // type into a user-defined one or back.
                this.SqlQuery = @"
UPDATE `TblVoucherType` SET
    `Name` = @Name, `Code` = @Code, `Description` = @Description,
    `PrefixString` = @PrefixString,
    `SufixLength` = @SufixLength, `AccountPostingMethod` = @AccountPostingMethod
WHERE `Id` = @Id;";

                // rows is 0 when no type has this Id. The sync steps still run and the transaction
                // commits, and the method returns false.
                int rows = await cn.ExecuteAsync(
                    this.SqlQuery,
                    new { model.Id, model.Name, model.Code, model.Description, model.PrefixString, model.SufixLength, model.accountPostingMethod },
                    transaction
                );

                await SyncCustomFieldsAsync(cn, transaction, model);
                await SyncDefaultDataAsync(cn, transaction, model);

                transaction.Commit();
                return rows > 0;
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
        }
    }

    /// <summary>
    /// Validates the model before saving:
    /// - Required fields
    /// - No duplicate Code
    /// - Custom field keys are unique within the type
    /// Throws InvalidOperationException if any validation fails.
    /// </summary>
    public async Task<bool> ValidateAndOptimizeModelAsync(VoucherType model)
    {
        // --- Required field checks ---
        model.Name = model.Name?.Trim() ?? string.Empty;
        // For example, a code of " inv " is stored as "INV" and a null code becomes empty, which
        // the check below rejects.
        model.Code = model.Code?.Trim().ToUpperInvariant() ?? string.Empty;

        if (string.IsNullOrWhiteSpace(model.Name))
            throw new InvalidOperationException("Voucher type name is required.");

        if (string.IsNullOrWhiteSpace(model.Code))
            throw new InvalidOperationException("Voucher type code is required.");

        // --- Duplicate Code check ---
        this.SqlQuery = "SELECT COUNT(*) FROM `TblVoucherType` WHERE `Code` = @Code AND `Id` <> @Id;";
        // Excluding the model's own Id lets an update keep its existing code without counting as a
        // duplicate.
        int codeExists = await this.ExecuteScalarAsync<int>(this.SqlQuery, new { model.Code, model.Id });
        if (codeExists > 0)
            throw new InvalidOperationException($"A voucher type with code '{model.Code}' already exists.");

        // --- Duplicate custom field key check ---
        if (model.CustomFields != null)
        {
            // Keys are compared trimmed and in lower case, so "Qty" and " qty" collide. Two
            // entries whose keys are both null also form a group of two and throw.
            var duplicateKeys = model.CustomFields
                .GroupBy(f => f.FieldKey?.Trim().ToLowerInvariant())
                .Where(g => g.Count() > 1)
                .ToList();

            if (duplicateKeys.Any())
                throw new InvalidOperationException("Custom field keys must be unique within a voucher type.");
        }

        // The method only ever returns true. Every failure surfaces as an
        // InvalidOperationException instead.
        return true;
    }

    #endregion

    #region Private Helpers

    /// <summary>
    /// Replaces all custom field configs for the given voucher type:
    /// deletes existing, then inserts the current list from the model.
    /// </summary>
    private async Task SyncCustomFieldsAsync(IDbConnection cn, IDbTransaction transaction, VoucherType model)
    {
        // The type's existing configs are removed first, so the list on the model fully replaces
        // them.
        this.SqlQuery = "DELETE FROM `TblVoucherTypeCustomFieldConfig` WHERE `VchTypeId` = @VchTypeId;";
        await cn.ExecuteAsync(this.SqlQuery, new { VchTypeId = model.Id }, transaction);

        // Entries with a blank FieldKey are silently dropped instead of being saved.
        var fields = model.CustomFields?.Where(f => !string.IsNullOrWhiteSpace(f.FieldKey)).ToList();
        // When no fields are left, the type ends up with no custom fields, because the delete
        // above has already run.
        if (fields == null || !fields.Any()) return;

        // Update VchTypeId on each field in case it was 0 on a new record
        foreach (var f in fields) f.VchTypeId = model.Id;

        this.SqlQuery = @"
INSERT INTO `TblVoucherTypeCustomFieldConfig`
(`VchTypeId`, `FieldKey`, `FieldLabel`, `DataType`, `DefaultValue`, `Data`, `IsOptional`)
VALUES
(@VchTypeId, @FieldKey, @FieldLabel, @DataType, @DefaultValue, @Data, @IsOptional);";

        // Dapper runs the INSERT once for each element of the sequence. DataType is cast to int so
        // the enum is stored as its number.
        await cn.ExecuteAsync(
            this.SqlQuery,
            fields.Select(f => new
            {
                f.VchTypeId,
                f.FieldKey,
                f.FieldLabel,
                DataType = (int)f.DataType,
                f.DefaultValue,
                f.Data,
                f.IsOptional
            }),
            transaction
        );
    }

    /// <summary>
    /// Replaces the default subject/terms record for the given voucher type:
    /// deletes existing, then inserts if data is provided.
    /// </summary>
    private async Task SyncDefaultDataAsync(IDbConnection cn, IDbTransaction transaction, VoucherType model)
    {
        // The old row is always deleted, so a null DefaultData on the model clears any stored
        // subject and terms.
        this.SqlQuery = "DELETE FROM `TblVoucherTypeDefaultData` WHERE `VchTypeId` = @VchTypeId;";
        await cn.ExecuteAsync(this.SqlQuery, new { VchTypeId = model.Id }, transaction);

        if (model.DefaultData == null) return;
        // If both Subject and Terms are blank, no row is written.
        if (string.IsNullOrWhiteSpace(model.DefaultData.Subject) &&
            string.IsNullOrWhiteSpace(model.DefaultData.Terms)) return;

        this.SqlQuery = @"
INSERT INTO `TblVoucherTypeDefaultData` (`VchTypeId`, `Subject`, `Terms`)
VALUES (@VchTypeId, @Subject, @Terms);";

        await cn.ExecuteAsync(
            this.SqlQuery,
            new { VchTypeId = model.Id, model.DefaultData.Subject, model.DefaultData.Terms },
            transaction
        );
    }

    #endregion
}
