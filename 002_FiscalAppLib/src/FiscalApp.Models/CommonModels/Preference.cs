using FiscalApp.Models;
using FiscalApp.Models.EInvoicingModels;

namespace FiscalApp.Models.CommonModels
{
    public class Preference
    {
        public int AccIdAsset { get; set; }
        public int AccIdCogs { get; set; }
        public int AccIdDiscountAllowed { get; set; }
        public int AccIdDiscountReceived { get; set; }
        public int? AccIdGoodsReceivedNotInvoiced { get; set; }
        public int AccIdIncome { get; set; }
        public int? AccIdInventoryUsage { get; set; }
        public int? AccIdPayable { get; set; }
        public int AccIdRealizedExchangeGainLoss { get; set; }
        public int AccIdReceivable { get; set; }
        public int? AccIdRoundOff { get; set; }
        public int? AccIdUndepositedFunds { get; set; }
        public bool AllowNegativeStock { get; set; }
        public bool AllowZeroCostPosting { get; set; }
        public int AmountDecimalPlaces { get; set; }
        public bool AutoCreateBatchOnStockIn { get; set; }
        public BatchAllocationMode BatchAllocationMode { get; set; }
        public BatchAllocationRule BatchAllocationRule { get; set; }
        public CostingMethod CostingMethod { get; set; }
        public DateTime CostingMethodFrom { get; set; }
        public DateTime DispatchStartDate { get; set; }
        public string? EInvoiceGatewayApiKeyEncrypted { get; set; }
        public string EInvoiceGatewayUrl { get; set; }
        public EInvoiceRegime EInvoiceRegime { get; set; }
        public string EgsClientUid { get; set; }
        public string EgsComputerUniqueId { get; set; }
        public string EgsDeviceUid { get; set; }
        public bool EnableDispatchCenter { get; set; }
        public int FirstInvoiceNumber { get; set; }
        public int Id { get; set; }
        public bool IsAutoBatchAllocation { get; set; }
        public int MinShelfLifeDaysForSales { get; set; }
        public int QtyDecimalPlaces { get; set; }
        public int RateDecimalPlaces { get; set; }
        public bool RequireApprovalForVanSaleOpen { get; set; }
        public RoundOffMode RoundOffMode { get; set; }
        public string UaeAspClientId { get; set; }
        public string? UaeAspClientSecretEncrypted { get; set; }
        public string? UaeAspCode { get; set; }
        public int? UaeAspEnvironment { get; set; }
        public DateTime UaeEInvoiceStartDate { get; set; }
        // TODO method WithoutSecrets:  | 
        public int ZatcaEnvironment { get; set; }
        public DateTime? ZatcaPhase2StartDate { get; set; }
    }
}
