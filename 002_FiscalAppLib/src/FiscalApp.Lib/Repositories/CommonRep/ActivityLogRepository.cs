/*
 * Appends one audit row to TblActivityLog per call, recording the record touched (type and id),
 * the action, a description, the acting user and a UTC timestamp taken from the database server's
 * clock.
 */
using Dapper;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;

namespace FiscalApp.Lib.Repositories.CommonRep;

/// <summary>Dapper implementation of <see cref="IActivityLogRepository"/>.</summary>
public class ActivityLogRepository : MasterBase, IActivityLogRepository
{
    public ActivityLogRepository(ITenantContext tenantContext) : base(tenantContext) { }

    public async Task LogAsync(string refType, int refTrId, string action, string description, int userId)
    {
        SqlQuery = @"
INSERT INTO `TblActivityLog` (`RefType`, `RefTrId`, `Action`, `Description`, `UserId`, `CreatedAt`)
VALUES (@RefType, @RefTrId, @Action, @Description, @UserId, UTC_TIMESTAMP());";
        await ExecuteAsync(SqlQuery, new { RefType = refType, RefTrId = refTrId, Action = action, Description = description, UserId = userId });
    }
}
