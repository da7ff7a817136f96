/*
 * Records email log entries and lists those for one document by refType and refTrId.
 */
using FiscalApp.Models.EmailModels;

namespace FiscalApp.Lib.Repositories.CommonRep
{
    public interface IEmailLogRepository
    {
        Task LogAsync(EmailLogEntry entry);
        Task<IEnumerable<EmailLogEntry>> GetByRefAsync(string refType, int refTrId);
    }
}
