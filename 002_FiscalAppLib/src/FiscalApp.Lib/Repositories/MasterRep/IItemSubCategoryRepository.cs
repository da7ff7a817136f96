/*
 * Adds to the shared master repository the sub categories of one category, optionally active only.
 */
using FiscalApp.Models.MasterModels;
using FiscalApp.Lib.Repositories.CommonRep;

namespace FiscalApp.Lib.Repositories.MasterRep
{
    public interface IItemSubCategoryRepository : IMasterRepository<ItemSubCategory>
    {
        Task<IEnumerable<ItemSubCategory>> GetByCategoryAsync(int catId, bool activeOnly);
    }
}
