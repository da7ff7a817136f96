/*
 * Stores email templates per voucher type, where a template saved as default takes the flag from
 * the other templates of its type. Add and update each run in a transaction that first clears that
 * flag when the incoming template is marked default. This way the clear and the write succeed or
 * fail together. The list read returns only active templates, while the lookup by id and the soft
 * delete ignore the active flag.
 */
using System.Data;
using Dapper;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models.EmailModels;

namespace FiscalApp.Lib.Repositories.CommonRep;

/// <summary>Dapper implementation of <see cref="IEmailTemplateRepository"/>.</summary>
public class EmailTemplateRepository : MasterBase, IEmailTemplateRepository
{
    public EmailTemplateRepository(ITenantContext tenantContext) : base(tenantContext) { }

    public async Task<IEnumerable<EmailTemplate>> GetByVchTypeIdAsync(int vchTypeId)
    {
        // Puts the default template first, then sorts the rest by name.
        SqlQuery = @"SELECT * FROM `TblEmailTemplate` WHERE `VchTypeId` = @VchTypeId AND `IsActive` = 1 ORDER BY `IsDefault` DESC, `Name` ASC;";
        return await GetDataListAsync<EmailTemplate>(SqlQuery, new { VchTypeId = vchTypeId });
    }

    public async Task<EmailTemplate?> GetByIdAsync(int id)
    {
        SqlQuery = @"SELECT * FROM `TblEmailTemplate` WHERE `Id` = @Id;";
        return await GetDataSingleAsync<EmailTemplate>(SqlQuery, new { Id = id });
    }

    public async Task<bool> AddAsync(EmailTemplate model)
    {
        using var cn = DapperConnection();
        if (cn.State == ConnectionState.Closed) cn.Open();
        using var transaction = cn.BeginTransaction();
        try
        {
            if (model.IsDefault)
            {
                // Clears every template of this voucher type before the insert, so after commit
                // the new row is that type's only default.
                SqlQuery = @"UPDATE `TblEmailTemplate` SET `IsDefault` = 0 WHERE `VchTypeId` = @VchTypeId;";
                await cn.ExecuteAsync(SqlQuery, new { VchTypeId = model.VchTypeId }, transaction);
            }

            SqlQuery = @"
INSERT INTO `TblEmailTemplate` (`VchTypeId`, `Name`, `Subject`, `BodyHtml`, `DefaultCc`, `DefaultBcc`, `IsDefault`, `IsActive`, `UserIdAdd`)
VALUES (@VchTypeId, @Name, @Subject, @BodyHtml, @DefaultCc, @DefaultBcc, @IsDefault, 1, @UserIdAdd);";
            // New templates always start active, whatever IsActive the model carries.
            await cn.ExecuteAsync(SqlQuery, model, transaction);

            transaction.Commit();
            return true;
        }
        catch (Exception ex)
        {
            transaction.Rollback();
            // Rolls back both statements; the new exception keeps the original as its inner
            // exception.
            throw new Exception(ex.Message, ex);
        }
    }

    public async Task<bool> UpdateAsync(EmailTemplate model)
    {
        using var cn = DapperConnection();
        if (cn.State == ConnectionState.Closed) cn.Open();
        using var transaction = cn.BeginTransaction();
        try
        {
            if (model.IsDefault)
            {
                // Excludes the template's own row. Saving with IsDefault false skips this step and
                // can leave the type with no default.
                SqlQuery = @"UPDATE `TblEmailTemplate` SET `IsDefault` = 0 WHERE `VchTypeId` = @VchTypeId AND `Id` != @Id;";
                await cn.ExecuteAsync(SqlQuery, new { VchTypeId = model.VchTypeId, Id = model.Id }, transaction);
            }

            SqlQuery = @"
UPDATE `TblEmailTemplate` SET
    `Name` = @Name, `Subject` = @Subject, `BodyHtml` = @BodyHtml, `DefaultCc` = @DefaultCc,
    `DefaultBcc` = @DefaultBcc, `IsDefault` = @IsDefault
WHERE `Id` = @Id;";
            var id = await cn.ExecuteAsync(SqlQuery, model, transaction);

            transaction.Commit();
            // Returns true only when the update reports at least one affected row.
            return id > 0;
        }
        catch (Exception ex)
        {
            transaction.Rollback();
            throw new Exception(ex.Message, ex);
        }
    }

    public async Task<bool> DeleteAsync(int id)
    {
        // Soft delete — an already-sent EmailLog row keeps referencing this template by ID,
        // so the template stays resolvable even after it can't be used for new sends.
        SqlQuery = @"UPDATE `TblEmailTemplate` SET `IsActive` = 0 WHERE `Id` = @Id;";
        return await ExecuteAsync(SqlQuery, new { Id = id }) > 0;
    }
}
