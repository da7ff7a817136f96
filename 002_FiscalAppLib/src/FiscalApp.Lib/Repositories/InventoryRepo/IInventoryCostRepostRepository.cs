/*
 * Declares cost repost work: a full run and an adjustment run that each return a result, plus a
 * parameterless pending run and a status read.
 */
using FiscalApp.Models.InventoryModels;

namespace FiscalApp.Lib.Repositories.InventoryRepo
{
    public interface IInventoryCostRepostRepository
    {
        Task<InventoryCostRepostResult> RunAsync(InventoryCostRepostRequest request);

        Task<InventoryCostRepostResult> RunAdjustmentAsync(CostAdjustmentRequest request);

        Task<bool> RunPendingAdjustmentAsync();
        Task<CostAdjustmentStatus> GetAdjustmentStatusAsync();
    }
}
