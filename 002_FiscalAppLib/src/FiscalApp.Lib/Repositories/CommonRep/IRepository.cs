/*
 * Minimal generic CRUD contract for reference types, keyed by integer id, with boolean results for
 * writes.
 */
namespace FiscalApp.Lib.Repositories.CommonRep
{

    public interface IRepository<T> where T : class
    {
        Task<T?> GetByIdAsync(int id);
        Task<IEnumerable<T>> GetAllAsync();
        Task<bool> AddAsync(T entity);
        Task<bool> UpdateAsync(T entity);
        Task<bool> DeleteAsync(int id);
    }

}
