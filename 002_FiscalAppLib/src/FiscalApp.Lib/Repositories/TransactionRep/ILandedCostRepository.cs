/*
 * Contract for landed-cost allocations, which tie an amount from a source expense bill to a target
 * bill. It covers finding eligible bills, assigning an expense bill, previewing and saving
 * allocations, and cancelling them.
 */
using FiscalApp.Models;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.NonDBModels;
using FiscalApp.Models.TransModels.PurchaseModels;
using System.Data;

namespace FiscalApp.Lib.Repositories.TransactionRep;

public interface ILandedCostRepository
{
    Task<IEnumerable<BillMaster>> GetEligiblePurchaseBillsAsync();
    Task<IEnumerable<BillMaster>> GetEligibleExpenseBillsAsync();
    /// <summary>
    /// This check and the remaining-amount read take the caller's connection and transaction, so
    /// they run inside a write already in progress.
    /// </summary>
    Task<bool> IsBillUsedAsLandedCostSourceAsync(IDbConnection cn, IDbTransaction transaction, int billId);
    Task<bool> AssignExpenseBillAsync(int targetBillId, int sourceExpenseBillId, int userId);
    Task<IEnumerable<LandedCostBillAssignment>> GetAssignmentsForBillAsync(int targetBillId);
    /// <summary>
    /// excludeAllocationId leaves one allocation out of the remaining-amount calculation.
    /// </summary>
    Task<decimal> GetRemainingAllocatableAmountAsync(IDbConnection cn, IDbTransaction transaction, int sourceExpenseBillId, int? excludeAllocationId = null);
    Task<LandedCostCalculationResult> PreviewAllocationAsync(int targetBillId, int sourceExpenseBillId, decimal amountToAllocate, LandedCostDistributionMethod method);
    Task<bool> AddAsync(LandedCostAllocation model);
    Task<LandedCostAllocation> GetByIdAsync(int id);
    Task<IEnumerable<LandedCostAllocation>> GetAllAsync();
    Task<IEnumerable<LandedCostAllocation>> GetAllocationsForBillAsync(int targetBillId);
    Task<bool> CancelAsync(int id, string reason, int userId);
}
