/*
 * Mobile device contract: listing devices, optionally for one user, and device users, issuing pair
 * codes, unpairing, and checking a device token is active for a user.
 */
using FiscalApp.Models.MobileModels;

namespace FiscalApp.Lib.Repositories.MobileRepo
{
    public interface IMobileDeviceRepository
    {
        Task<List<MobileDevice>> GetDevicesAsync(int? userId);
        Task<List<MobileDeviceUser>> GetUsersAsync();
        Task<MobilePairCode> CreatePairCodeAsync(int companyId, int userId, int createdByUserId);
        Task<int> GetDeviceUserIdAsync(int deviceId);
        Task UnpairAsync(int deviceId, int byUserId);
        Task<bool> IsDeviceActiveAsync(string deviceToken, int userId);
    }
}
