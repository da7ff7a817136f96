/*
 * Writes one TblEmailLog row per email send attempt. It also lists the attempts for a source
 * record, newest first by SentAt, each with the sender's name.
 */
using Dapper;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models.EmailModels;

namespace FiscalApp.Lib.Repositories.CommonRep;

/// <summary>Dapper implementation of <see cref="IEmailLogRepository"/>.</summary>
public class EmailLogRepository : MasterBase, IEmailLogRepository
{
    public EmailLogRepository(ITenantContext tenantContext) : base(tenantContext) { }

    public async Task LogAsync(EmailLogEntry entry)
    {
        SqlQuery = @"
INSERT INTO `TblEmailLog` (`RefType`, `RefTrId`, `ToEmail`, `CcEmail`, `BccEmail`, `Subject`, `EmailTemplateId`, `AttachmentTemplateId`, `Status`, `ErrorMessage`, `SentByUserId`)
VALUES (@RefType, @RefTrId, @ToEmail, @CcEmail, @BccEmail, @Subject, @EmailTemplateId, @AttachmentTemplateId, @Status, @ErrorMessage, @SentByUserId);";
        // The entry itself is the parameter object, so its property names must match the @ names
        // in the insert.
        await ExecuteAsync(SqlQuery, entry);
    }

    public async Task<IEnumerable<EmailLogEntry>> GetByRefAsync(string refType, int refTrId)
    {
        // The left join keeps log rows whose sender has no user row; SentByUserName is then null.
        SqlQuery = @"
SELECT el.*, u.`Name` AS SentByUserName
FROM `TblEmailLog` el
LEFT JOIN `TblAppUser` u ON el.`SentByUserId` = u.`Id`
WHERE el.`RefType` = @RefType AND el.`RefTrId` = @RefTrId
ORDER BY el.`SentAt` DESC;";
        return await GetDataListAsync<EmailLogEntry>(SqlQuery, new { RefType = refType, RefTrId = refTrId });
    }
}
