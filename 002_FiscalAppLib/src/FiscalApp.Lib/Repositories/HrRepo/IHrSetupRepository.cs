/*
 * Declares the HR setup tables: named lists chosen by a kind string, pay components, social
 * insurance rates, a single payroll setting object, and public holidays read by year.
 */
using FiscalApp.Models.HrModels;

namespace FiscalApp.Lib.Repositories.HrRepo
{
    public interface IHrSetupRepository
    {
        /// <summary>
        /// SaveListItemAsync and DeleteListItemAsync take the same kind string, which picks the
        /// list they act on.
        /// </summary>
        Task<List<HrListItem>> GetListAsync(string kind, bool activeOnly);
        Task<int> SaveListItemAsync(string kind, HrListItem item);
        Task DeleteListItemAsync(string kind, int id);

        Task<List<PayComponent>> GetComponentsAsync(bool activeOnly);
        Task<int> SaveComponentAsync(PayComponent component);
        Task DeleteComponentAsync(int id);

        Task<List<SocialInsuranceRate>> GetRatesAsync();
        Task<int> SaveRateAsync(SocialInsuranceRate rate);
        Task DeleteRateAsync(int id);

        Task<PayrollSetting> GetSettingAsync();
        Task SaveSettingAsync(PayrollSetting setting);

        Task<List<PublicHoliday>> GetHolidaysAsync(int year);
        Task<int> SaveHolidayAsync(PublicHoliday holiday);
        Task DeleteHolidayAsync(int id);
    }
}
