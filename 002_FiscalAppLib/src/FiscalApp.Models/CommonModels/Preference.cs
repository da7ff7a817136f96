/*
 * Company-wide settings: default ledger accounts by nullable id and by name, posting and stock
 * rules, first document numbers, decimal places, costing, batch allocation, round-off, and
 * e-invoicing settings for the gateway, the UAE ASP and ZATCA. WithoutSecrets returns a copy with
 * the two encrypted secrets cleared and leaves the original instance as it was.
 */
using FiscalApp.Models;
using FiscalApp.Models.EInvoicingModels;
using FiscalApp.Models.TransModels.FinancialModels;

namespace FiscalApp.Models.CommonModels
{
    public class Preference
    {
        /// <summary>
        /// Account ids are nullable, so an unset default account reads as null rather than 0.
        /// </summary>
        public int? AccIdAsset { get; set; }
        public int? AccIdCogs { get; set; }
        public int? AccIdDiscountAllowed { get; set; }
        public int? AccIdDiscountReceived { get; set; }
        public int? AccIdExcessPaymentIncome { get; set; }
        public int? AccIdGoodsReceivedNotInvoiced { get; set; }
        public int? AccIdIncome { get; set; }
        public int? AccIdInventoryUsage { get; set; }
        public int? AccIdPayable { get; set; }
        public int? AccIdRealizedExchangeGainLoss { get; set; }
        public int? AccIdReceivable { get; set; }
        public int? AccIdRoundOff { get; set; }
        public int? AccIdUndepositedFunds { get; set; }
        public int? AccIdRetentionPayable { get; set; }
        public int? AccIdRetentionReceivable { get; set; }
        public int? AccIdInventoryAdjustment { get; set; }
        public int? AccIdPDCReceivable { get; set; }
        public int? AccIdPDCPayable { get; set; }
        public int? AccIdOpeningBalanceEquity { get; set; }
        public int? AccIdUnCategorizedExpenses { get; set; }
        public int? AccIdUnCategorizedIncome { get; set; }
        public int? AccIdInterBranchClearing { get; set; }
        /// <summary>
        /// Names for some of the default accounts; not every id above has a matching name here.
        /// </summary>
        public string AccReceivableName { get; set; }
        public string AccPayableName { get; set; }
        public string AccSalesIncomeName { get; set; }
        public string AccCogsName { get; set; }
        public string AccRoundOffName { get; set; }
        public string AccDiscountAllowedName { get; set; }
        public string AccDiscountReceivedName { get; set; }
        public string AccRetentionPayableName { get; set; }
        public string AccRetentionReceivableName { get; set; }
        public string AccUndepositedFundsName { get; set; }
        public string AccOpeningBalanceEquityName { get; set; }
        public bool AllowSaleIfNoStock { get; set; }
        public bool AllowEditPostedVoucher { get; set; }
        public bool AllowBackdatedEntry { get; set; }
        public bool RequireApprovalForCreditInvoice { get; set; }
        public bool ShowCostPriceToSalesUser { get; set; }
        public bool EnableMultiCurrency { get; set; }
        public bool EnableArabicLanguage { get; set; }
        public bool AutoAllocatePayments { get; set; }
        public CancelJournalMode CancelJournalMode { get; set; }
        /// <summary>
        /// First numbers for each document series are plain ints and read 0 when never set.
        /// </summary>
        public int FirstEstimateNumber { get; set; }
        public int FirstJournalVoucherNumber { get; set; }
        public int FirstPurchaseOrderNumber { get; set; }
        public int FirstSalesOrderNumber { get; set; }
        public int FirstBillNumber { get; set; }
        public bool DispatchForInvoice { get; set; }
        public bool DispatchForDeliveryNote { get; set; }
        public bool DispatchForVendorCredit { get; set; }
        public bool SkipExpiredBatches { get; set; }
        /// <summary>
        /// Nullable, so books with no closing date read null.
        /// </summary>
        public DateTime? BooksClosedUpTo { get; set; }
        public bool AllowMultiWarehouseInTransaction { get; set; }
        public bool AllowNegativeStock { get; set; }
        public bool AllowZeroCostPosting { get; set; }
        public int AmountDecimalPlaces { get; set; }
        public bool AutoCreateBatchOnStockIn { get; set; }
        public BatchAllocationMode BatchAllocationMode { get; set; }
        public BatchAllocationRule BatchAllocationRule { get; set; }
        public CostingMethod CostingMethod { get; set; }
        public DateTime? CostingMethodFrom { get; set; }
        public DateTime? DispatchStartDate { get; set; }
        /// <summary>
        /// Cleared on the copy made by WithoutSecrets, so code that works with that copy must not
        /// expect a value.
        /// </summary>
        public string? EInvoiceGatewayApiKeyEncrypted { get; set; }
        public string EInvoiceGatewayUrl { get; set; }
        public int EInvoiceRegime { get; set; }
        /// <summary>
        /// Nullable Guids, so the EGS client and device ids read null until set.
        /// </summary>
        public Guid? EgsClientUid { get; set; }
        public string EgsComputerUniqueId { get; set; }
        public Guid? EgsDeviceUid { get; set; }
        public bool EnableDispatchCenter { get; set; }
        public int FirstInvoiceNumber { get; set; }
        public int Id { get; set; }
        public bool EnableRoundOff { get; set; }
        /// <summary>
        /// Derived from BatchAllocationMode and true only for Auto; it has no setter.
        /// </summary>
        public bool IsAutoBatchAllocation => BatchAllocationMode == BatchAllocationMode.Auto;
        public int MinShelfLifeDaysForSales { get; set; }
        public int QtyDecimalPlaces { get; set; }
        public int RateDecimalPlaces { get; set; }
        public bool RequireApprovalForVanSaleOpen { get; set; }
        public RoundOffMode RoundOffMode { get; set; }
        public string UaeAspClientId { get; set; }
        /// <summary>
        /// Also cleared by WithoutSecrets, like the gateway key.
        /// </summary>
        public string? UaeAspClientSecretEncrypted { get; set; }
        public string? UaeAspCode { get; set; }
        public int? UaeAspEnvironment { get; set; }
        public DateTime? UaeEInvoiceStartDate { get; set; }
        // A copy to hand to the client: the encrypted gateway key and ASP secret stay on the server.
        public Preference WithoutSecrets()
        {
            // MemberwiseClone is shallow, but every member here is a value type or a string, so
            // the copy shares no mutable object with the original.
            var copy = (Preference)MemberwiseClone();
            // Only the copy is changed, so the original still holds both encrypted values for use
            // on the server.
            copy.EInvoiceGatewayApiKeyEncrypted = null;
            copy.UaeAspClientSecretEncrypted = null;
            return copy;
        }
        /// <summary>
        /// Copied unchanged by WithoutSecrets, like every field except the two it clears.
        /// </summary>
        public int? ZatcaEnvironment { get; set; }
        public DateTime? ZatcaPhase2StartDate { get; set; }
    }
}
