/*
 * Covers van GPS tracking: saving location pings, reporting tracking status, and listing vans or
 * one van's track for an optional date within the given branches.
 */
using FiscalApp.Models.VanSaleModels;

namespace FiscalApp.Lib.Repositories.VanRepos;

public interface IVanTrackingRepository
{
    Task<VanTrackingStatus> GetStatusAsync();
    Task<VanTrackingStatus> SavePointsAsync(VanLocationPingRequest request);
    Task<List<VanMonitorRow>> GetVansAsync(DateTime? date, List<int> branchIds);
    Task<VanTrackDetail> GetTrackAsync(int vanId, DateTime? date, List<int> branchIds);
}
