/*
 * Reads and writes voucher templates per voucher type and manages which template carries the
 * IsDefault flag. Read methods go through the MasterBase list and single helpers and join the
 * voucher type to add its name and code. Each write method opens its own connection and
 * transaction, so the default-flag changes and the insert, update or delete commit or roll back
 * together. ClearOtherDefaultsAsync is the shared step that demotes a type's other templates
 * before one is flagged. The inherited SqlQuery property is overwritten before every statement.
 * Any failure rolls back and is rethrown as a plain Exception that wraps the original.
 */
using System.Data;
using Dapper;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models.MasterModels;

namespace FiscalApp.Lib.Repositories.MasterRep;

/// <summary>
/// Voucher templates define each voucher type's print/PDF layout, page size and
/// orientation. Exactly one template per type is flagged as the default; the
/// repository keeps that flag consistent when templates are added, edited,
/// promoted or deleted.
/// </summary>
public class VoucherTemplateRepository : MasterBase, IVoucherTemplateRepository
{
    /// <summary>
    /// The tenant context goes to MasterBase, whose connection and query helpers every method here
    /// uses.
    /// </summary>
    public VoucherTemplateRepository(ITenantContext tenantContext) : base(tenantContext) { }

    #region Queries

    /// <summary>
    /// Returns all templates joined to their voucher type. When
    /// <paramref name="vchTypeId"/> is provided only that type's templates are
    /// returned; pass null for the whole library.
    /// </summary>
    public async Task<IEnumerable<VoucherTemplate>> GetAllAsync(int? vchTypeId)
    {
        // The @VchTypeId IS NULL test lets one statement serve both the filtered and the
        // unfiltered call. Rows are grouped by type name, then the default comes first within each
        // type, then template name. For example, type Invoice with A and B(default) yields B, A.
        this.SqlQuery = @"
SELECT vt.*, v.`Name` AS VoucherTypeName, v.`Code` AS VoucherTypeCode
FROM `TblVoucherTemplate` vt
INNER JOIN `TblVoucherType` v ON vt.`VchTypeId` = v.`Id`
WHERE (@VchTypeId IS NULL OR vt.`VchTypeId` = @VchTypeId)
ORDER BY v.`Name` ASC, vt.`IsDefault` DESC, vt.`Name` ASC;";
        // A null vchTypeId is passed through as a SQL NULL, which takes the unfiltered branch of
        // the WHERE clause.
        return await this.GetDataListAsync<VoucherTemplate>(this.SqlQuery, new { VchTypeId = vchTypeId });
    }

    public async Task<VoucherTemplate?> GetByIdAsync(int id)
    {
        // Because of the INNER JOIN, a template whose VchTypeId has no matching voucher type row
        // is not found.
        this.SqlQuery = @"
SELECT vt.*, v.`Name` AS VoucherTypeName, v.`Code` AS VoucherTypeCode
FROM `TblVoucherTemplate` vt
INNER JOIN `TblVoucherType` v ON vt.`VchTypeId` = v.`Id`
WHERE vt.`Id` = @Id;";
        return await this.GetDataSingleAsync<VoucherTemplate>(this.SqlQuery, new { Id = id });
    }

    /// <summary>
    /// The default template for a voucher type. Falls back to the oldest
    /// template of the type if none is flagged.
    /// </summary>
    public async Task<VoucherTemplate?> GetDefaultAsync(int vchTypeId)
    {
        // LIMIT 1 keeps this a single row even if more than one template of the type is flagged.
        this.SqlQuery = @"
SELECT vt.*, v.`Name` AS VoucherTypeName, v.`Code` AS VoucherTypeCode
FROM `TblVoucherTemplate` vt
INNER JOIN `TblVoucherType` v ON vt.`VchTypeId` = v.`Id`
WHERE vt.`VchTypeId` = @VchTypeId AND vt.`IsDefault` = 1
LIMIT 1;";
        VoucherTemplate? template = await this.GetDataSingleAsync<VoucherTemplate>(this.SqlQuery, new { VchTypeId = vchTypeId });
        // If no template is flagged, the second query takes the lowest Id. The result stays null
        // only when the type has no templates at all.
        if (template == null)
        {
            this.SqlQuery = @"
SELECT vt.*, v.`Name` AS VoucherTypeName, v.`Code` AS VoucherTypeCode
FROM `TblVoucherTemplate` vt
INNER JOIN `TblVoucherType` v ON vt.`VchTypeId` = v.`Id`
WHERE vt.`VchTypeId` = @VchTypeId
ORDER BY vt.`Id` ASC
LIMIT 1;";
            template = await this.GetDataSingleAsync<VoucherTemplate>(this.SqlQuery, new { VchTypeId = vchTypeId });
        }
        return template;
    }

    #endregion

    #region CRUD

    public async Task<bool> AddAsync(VoucherTemplate model)
    {
        // Validation runs before any connection is opened, so bad input throws
        // InvalidOperationException without touching the database.
        Validate(model);
        using (var cn = this.DapperConnection())
        {
            if (cn.State == ConnectionState.Closed) cn.Open();
            // The count, the demotion and the insert below all pass this transaction, so they
            // commit or roll back as one unit.
            using var transaction = cn.BeginTransaction();
            try
            {
                // A type always needs one default — promote the first template created for it.
                this.SqlQuery = "SELECT COUNT(*) FROM `TblVoucherTemplate` WHERE `VchTypeId` = @VchTypeId;";
                int existing = await cn.ExecuteScalarAsync<int>(this.SqlQuery, new { model.VchTypeId }, transaction);
                // The caller's model is changed here. For example, the first template saved for
                // type 3 gets a count of 0 and is stored as default even if the caller sent
                // IsDefault false.
                if (existing == 0) model.IsDefault = true;

                // No excludeId is passed because the new row does not exist yet. Every existing
                // template of the type loses its flag.
                if (model.IsDefault)
                    await ClearOtherDefaultsAsync(cn, transaction, model.VchTypeId);

                this.SqlQuery = @"
INSERT INTO `TblVoucherTemplate`
(`VchTypeId`, `Name`, `IsDefault`, `HtmlContent`, `PageSize`, `Orientation`, `UserIdAdd`)
VALUES
(@VchTypeId, @Name, @IsDefault, @HtmlContent, @PageSize, @Orientation, @UserIdAdd);
SELECT LAST_INSERT_ID();";
                // SELECT LAST_INSERT_ID() runs in the same batch, so the scalar is the new row's
                // generated Id. Dapper binds the parameters from the model's properties by name.
                int newId = await cn.ExecuteScalarAsync<int>(this.SqlQuery, model, transaction);
                // The caller's object receives the new Id.
                model.Id = newId;
                transaction.Commit();
                return newId > 0;
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                // The original message is kept and the original exception becomes the inner
                // exception.
                throw new Exception(ex.Message, ex);
            }
        }
    }

    public async Task<bool> UpdateAsync(VoucherTemplate model)
    {
        Validate(model);
        using (var cn = this.DapperConnection())
        {
            if (cn.State == ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                // A template marked as default demotes every other template of its type, and its
                // own Id is excluded.
                if (model.IsDefault)
                    await ClearOtherDefaultsAsync(cn, transaction, model.VchTypeId, model.Id);
                else
                {
                    // The only template of a type must stay its default.
                    this.SqlQuery = "SELECT COUNT(*) FROM `TblVoucherTemplate` WHERE `VchTypeId` = @VchTypeId AND `Id` <> @Id;";
                    int others = await cn.ExecuteScalarAsync<int>(this.SqlQuery, new { model.VchTypeId, model.Id }, transaction);
                    // For example, if template 7 is the only one of its type and the caller
                    // unticks default, the count of others is 0 and the flag is set back to true.
                    if (others == 0) model.IsDefault = true;
                }

                // VchTypeId is not in the SET list, so an update cannot move a template to another
                // type. model.VchTypeId is used only for the default bookkeeping above.
                this.SqlQuery = @"
UPDATE `TblVoucherTemplate` SET
    `Name` = @Name, `IsDefault` = @IsDefault, `HtmlContent` = @HtmlContent,
    `PageSize` = @PageSize, `Orientation` = @Orientation, `UserIdModify` = @UserIdModify
WHERE `Id` = @Id;";
                // rows is 0 when no template has this Id. The transaction is still committed and
                // the method returns false.
                int rows = await cn.ExecuteAsync(this.SqlQuery, model, transaction);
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

    /// <summary>Promote a template to be the type's default, demoting the previous one.</summary>
    public async Task<bool> SetDefaultAsync(int id, int userId)
    {
        using (var cn = this.DapperConnection())
        {
            if (cn.State == ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                this.SqlQuery = "SELECT `VchTypeId` FROM `TblVoucherTemplate` WHERE `Id` = @Id;";
                // A nullable scalar lets a missing template come back as null. The throw below
                // happens inside the try, so it rolls back and is wrapped.
                int? vchTypeId = await cn.ExecuteScalarAsync<int?>(this.SqlQuery, new { Id = id }, transaction);
                if (vchTypeId == null)
                    throw new InvalidOperationException("Template not found.");

                // The other templates are demoted before this one is flagged, so all changes share
                // one transaction.
                await ClearOtherDefaultsAsync(cn, transaction, vchTypeId.Value, id);

                this.SqlQuery = "UPDATE `TblVoucherTemplate` SET `IsDefault` = 1, `UserIdModify` = @UserId WHERE `Id` = @Id;";
                int rows = await cn.ExecuteAsync(this.SqlQuery, new { Id = id, UserId = userId }, transaction);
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
    /// Deletes a template. When the default template is deleted, the next
    /// remaining template (oldest first) is promoted so the type keeps a default.
    /// </summary>
    public async Task<bool> DeleteAsync(int id)
    {
        using (var cn = this.DapperConnection())
        {
            if (cn.State == ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                // The type and flag are read before the delete, because once the row is gone they
                // can no longer be looked up.
                this.SqlQuery = "SELECT `VchTypeId`, `IsDefault` FROM `TblVoucherTemplate` WHERE `Id` = @Id;";
                // With no matching row the tuple is default, (0, false). Promotion is then skipped
                // and rows is 0, so the method returns false.
                var info = await cn.QuerySingleOrDefaultAsync<(int VchTypeId, bool IsDefault)>(this.SqlQuery, new { Id = id }, transaction);

                this.SqlQuery = "DELETE FROM `TblVoucherTemplate` WHERE `Id` = @Id;";
                int rows = await cn.ExecuteAsync(this.SqlQuery, new { Id = id }, transaction);

                // Promote the next template so the type keeps a default.
                if (info.IsDefault)
                {
                    // The lowest remaining Id of the same type becomes the new default.
                    this.SqlQuery = "SELECT `Id` FROM `TblVoucherTemplate` WHERE `VchTypeId` = @VchTypeId ORDER BY `Id` ASC LIMIT 1;";
                    int? nextId = await cn.ExecuteScalarAsync<int?>(this.SqlQuery, new { VchTypeId = info.VchTypeId }, transaction);
                    // nextId is null when the deleted template was the type's last one, and then
                    // nothing is promoted.
                    if (nextId != null)
                    {
                        this.SqlQuery = "UPDATE `TblVoucherTemplate` SET `IsDefault` = 1 WHERE `Id` = @Id;";
                        await cn.ExecuteAsync(this.SqlQuery, new { Id = nextId.Value }, transaction);
                    }
                }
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

    #endregion

    #region Private Helpers

    /// <summary>
    /// Ensures exactly one template per voucher type has <c>IsDefault = 1</c> by
    /// clearing the flag on all the type's other templates (optionally excluding
    /// the one being saved).
    /// </summary>
    private async Task ClearOtherDefaultsAsync(IDbConnection cn, IDbTransaction transaction, int vchTypeId, int? excludeId = null)
    {
        // When ExcludeId is null, every template of the type is cleared. For example, type 2 with
        // templates 5, 6 and 7 and excludeId 6 sets only 5 and 7 to 0.
        this.SqlQuery = @"
UPDATE `TblVoucherTemplate`
SET `IsDefault` = 0
WHERE `VchTypeId` = @VchTypeId AND (@ExcludeId IS NULL OR `Id` <> @ExcludeId);";
        // The caller's connection and transaction are used, so the demotion rolls back with the
        // rest of the caller's work.
        await cn.ExecuteAsync(this.SqlQuery, new { VchTypeId = vchTypeId, ExcludeId = excludeId }, transaction);
    }

    /// <summary>
    /// The checks run in order and the first failure throws. A VchTypeId of zero or less, or a
    /// blank Name or HtmlContent, is rejected.
    /// </summary>
    private void Validate(VoucherTemplate model)
    {
        if (model.VchTypeId <= 0) throw new InvalidOperationException("Voucher type is required.");
        if (string.IsNullOrWhiteSpace(model.Name)) throw new InvalidOperationException("Template name is required.");
        if (string.IsNullOrWhiteSpace(model.HtmlContent)) throw new InvalidOperationException("Template content cannot be empty.");
    }

    /// <summary>
    /// Unlike GetAllAsync, this has no join, so the voucher type's name and code columns are not
    /// selected. The default comes first, then templates sort by name.
    /// </summary>
    public async Task<IEnumerable<VoucherTemplate>> GetAllForVoucherTypeAsync(int vchTypeId)
    {
        this.SqlQuery = "SELECT * FROM `TblVoucherTemplate` WHERE `VchTypeId` = @VchTypeId ORDER BY `IsDefault` DESC, `Name`;";
        return await this.GetDataListAsync<VoucherTemplate>(this.SqlQuery, new { VchTypeId = vchTypeId });
    }

    #endregion
}
