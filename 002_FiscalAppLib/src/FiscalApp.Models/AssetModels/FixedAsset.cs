/*
 * One asset record: code, names, category, branch and kind, its asset, accumulated depreciation
 * and expense accounts, cost, residual value, useful life and depreciation settings, running
 * accumulated depreciation and book value, status, and where it came from through a source type
 * with optional bill, account or reference ids.
 */
using FiscalApp.Models;

namespace FiscalApp.Models.AssetModels
{
    public class FixedAsset
    {
        public int AccIdAccumDep { get; set; }
        public int AccIdAsset { get; set; }
        public int AccIdDepExpense { get; set; }
        public decimal AccumulatedDepreciation { get; set; }
        /// <summary>
        /// Nullable, so an asset may have no acquisition credit account.
        /// </summary>
        public int? AcqCreditAccId { get; set; }
        public string? AssetCode { get; set; }
        public decimal BookValue { get; set; }
        public int BranchId { get; set; }
        public int CategoryId { get; set; }
        public decimal Cost { get; set; }
        public int? CustodianId { get; set; }
        public DepreciationMethod DepMethod { get; set; }
        public string? Description { get; set; }
        public AssetFirstMonthRule FirstMonthRule { get; set; }
        public int Id { get; set; }
        public DateTime InServiceDate { get; set; }
        public AssetKind Kind { get; set; }
        public string? Location { get; set; }
        public string? Name { get; set; }
        public decimal OpeningAccumDep { get; set; }
        /// <summary>
        /// Nullable, so an asset need not carry an opening as-of date, while OpeningAccumDep still
        /// defaults to 0.
        /// </summary>
        public DateTime? OpeningAsOfDate { get; set; }
        public DateTime PurchaseDate { get; set; }
        public string? RegionalName { get; set; }
        public decimal ResidualValue { get; set; }
        public string? SerialNo { get; set; }
        /// <summary>
        /// The Source* ids and texts are all nullable, so any of them may be absent whatever
        /// SourceType holds.
        /// </summary>
        public int? SourceAccId { get; set; }
        public int? SourceBillDetailId { get; set; }
        public int? SourceBillId { get; set; }
        public string? SourceBillNo { get; set; }
        public int? SourceRefTrId { get; set; }
        public string? SourceRefType { get; set; }
        public AssetSourceType SourceType { get; set; }
        public AssetStatus Status { get; set; }
        public int UsefulLifeMonths { get; set; }
        public int UserIdAdd { get; set; }
        public int? UserIdModify { get; set; }
        public int? VendorId { get; set; }
    }
}
