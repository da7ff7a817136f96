/*
 * Declares the back-office contract for POS setup data. Groups, tenders, reasons, modifier groups,
 * dining areas and discounts each get a list read, a save that takes the whole model and returns
 * an int, and a delete by id; the setting is a single record with no id.
 */
using FiscalApp.Models.PosModels;

namespace FiscalApp.Lib.Repositories.PosRepo
{
    /// <summary>Back-office setup CRUD: groups, tenders, reasons, settings, item POS fields.</summary>
    public interface IPosSetupRepository
    {
        Task<IEnumerable<PosGroup>> GetPosGroupsAsync();
        Task<int> SavePosGroupAsync(PosGroup model);
        Task DeletePosGroupAsync(int id);

        Task<IEnumerable<PosTender>> GetTendersAsync();
        Task<int> SaveTenderAsync(PosTender model);
        Task DeleteTenderAsync(int id);

        Task<IEnumerable<PosReason>> GetReasonsAsync();
        Task<int> SaveReasonAsync(PosReason model);
        Task DeleteReasonAsync(int id);

        /// <summary>
        /// Nullable: there may be no setting row yet.
        /// </summary>
        Task<PosSetting?> GetSettingAsync();
        Task SaveSettingAsync(PosSetting model);

        Task<IEnumerable<ModifierGroup>> GetModifierGroupsAsync();
        /// <summary>
        /// Nullable result: the requested group may be absent.
        /// </summary>
        Task<ModifierGroup?> GetModifierGroupAsync(int id);
        Task<int> SaveModifierGroupAsync(ModifierGroup model);
        Task DeleteModifierGroupAsync(int id);

        Task<IEnumerable<MenuItemPortionLookup>> GetPortionLookupAsync();
        /// <summary>
        /// Writes item POS fields in place and, unlike the saves in this interface, returns
        /// nothing.
        /// </summary>
        Task UpdateItemPosFieldsAsync(PosItemFields fields);

        Task<IEnumerable<PosDiningArea>> GetDiningAreasAsync();
        Task<int> SaveDiningAreaAsync(PosDiningArea model);
        Task DeleteDiningAreaAsync(int id);

        Task<IEnumerable<PosDiscount>> GetDiscountsAsync();
        Task<int> SaveDiscountAsync(PosDiscount model);
        Task DeleteDiscountAsync(int id);
    }
}
