/*
 * Adds to the shared master repository an item's price in a unit under a price list, possibly
 * null.
 */
using FiscalApp.Models.MasterModels;
using FiscalApp.Lib.Repositories.CommonRep;

namespace FiscalApp.Lib.Repositories.MasterRep
{
    public interface IPriceListRepository : IMasterRepository<PriceListMas>
    {
        Task<decimal?> GetEffectivePriceAsync(int priceListId, int itemId, int unitId);
    }
}
