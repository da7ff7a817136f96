/*
 * Numbers table names from 1 upward in declaration order, so inserting a member shifts every later
 * value.
 */
namespace FiscalApp.Models.AssetModels
{
    public enum DbTable
    {
        TblAccount = 1,
        TblAssetAdjustment,
        TblAssetCategory,
        TblBillMaster,
        TblBranch,
        TblClient,
        TblExpense,
        TblFixedAsset,
        TblJournalEntry,
        TblJournalVoucherMaster,
    }
}
