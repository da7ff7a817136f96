/*
 * Declares storage for document custody records, their movements and their summaries. Most calls
 * carry the acting user id and the branch ids that bound what they may touch. The undo call names
 * only the record id and no particular movement. Export returns the PayrollFile type from the HR
 * models.
 */
using FiscalApp.Models.DocumentModels;
using FiscalApp.Models.HrModels;

namespace FiscalApp.Lib.Repositories.DocumentRepo
{
    public interface IDocumentCustodyRepository
    {
        Task<List<DocumentCustody>> GetListAsync(DocumentCustodyFilter filter, int userId, List<int> branchIds);
        Task<List<DocumentCustodyEmployeeSummary>> GetSummaryAsync(DocumentCustodyFilter filter, int userId, List<int> branchIds);
        Task<DocumentCustody?> GetAsync(int id, int userId, List<int> branchIds);
        Task<int> SaveAsync(DocumentCustody item, int userId, List<int> branchIds);
        Task AddMovementAsync(int id, DocumentCustodyMovementRequest request, int userId, List<int> branchIds);
        Task UndoLastMovementAsync(int id, int userId, List<int> branchIds);
        Task DeleteAsync(int id, int userId, List<int> branchIds);
        Task<PayrollFile> ExportAsync(DocumentCustodyFilter filter, int userId, List<int> branchIds);
        Task<int> GetOverdueCountAsync(int userId, List<int> branchIds);
        /// <summary>
        /// Unlike the other members, this one takes no user id, so only the branch list scopes the
        /// query.
        /// </summary>
        Task<List<DocumentCustody>> GetOverdueForMonitorAsync(List<int> branchIds);
    }
}
