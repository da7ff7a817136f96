/*
 * Declares a dispatch list and a lookup of a single document, keyed by reference type, reference
 * id, warehouse and user. Dispatch and undo each take one request object and return a bool.
 */
using FiscalApp.Models.NonDBModels;

namespace FiscalApp.Lib.Repositories.InventoryRepo
{
    public interface IDispatchRepository
    {
        Task<List<DispatchDocumentRow>> GetListAsync(DispatchListFilter filter, int userId);
        Task<DispatchDocumentRow?> GetDocumentAsync(string refType, int refTrId, int warehouseId, int userId);
        Task<bool> DispatchAsync(DispatchRequest request);
        Task<bool> UndoAsync(UndoDispatchRequest request);
    }
}
