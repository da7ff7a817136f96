/*
 * Declares the mobile dashboard's reads, each scoped by the branch or warehouse ids passed in: the
 * user's profile, the top receivable or payable parties, cash and bank over a pdcDays window,
 * stock value with item count, unpacked stock, and warehouses narrowed to branches.
 */
using FiscalApp.Models.MobileModels;

namespace FiscalApp.Lib.Repositories.MobileRepo;

public interface IMobileRepository
{
    Task<MobileProfile> GetProfileAsync(int userId, List<int> branchIds);
    Task<MobileParties> GetPartiesAsync(bool receivables, List<int> branchIds, DateTime today, int top);
    Task<MobileCashBank> GetCashBankAsync(List<int> branchIds, DateTime today, int pdcDays);
    Task<(decimal Value, int Items)> GetStockValueAsync(List<int> warehouseIds);
    Task<List<MobileNameAmount>> GetUnpackedStockAsync(List<int> warehouseIds, int top);
    Task<List<int>> GetWarehouseIdsOfBranchesAsync(List<int> warehouseIds, List<int> branchIds);
}
