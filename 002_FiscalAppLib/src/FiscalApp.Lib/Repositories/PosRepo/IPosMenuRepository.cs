/*
 * POS menu contract: menus with save and delete, uploaded images and item images, and each menu's
 * price rows, which are passed for saving as one list per menu.
 */
using FiscalApp.Models.PosModels;

namespace FiscalApp.Lib.Repositories.PosRepo
{
    public interface IPosMenuRepository
    {
        Task<IEnumerable<PosMenu>> GetMenusAsync();
        Task<PosMenu?> GetMenuAsync(int id);
        Task<int> SaveMenuAsync(PosMenu model);
        Task DeleteMenuAsync(int id);
        Task<int> AddImageAsync(PosImage image, int userId);
        Task<IEnumerable<PosImage>> GetImagesAsync(int[] ids);
        Task<IEnumerable<PosItemImage>> GetItemImagesAsync();
        Task<IEnumerable<PosMenuPriceRow>> GetPriceRowsAsync(int menuId);
        Task SavePriceRowsAsync(int menuId, List<PosMenuPriceRow> rows);
    }
}
