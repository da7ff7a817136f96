using FiscalApp.Models.MasterModels;
using FiscalApp.Models.TransModels.FinancialModels;

namespace FiscalApp.Models.TransModels.PurchaseModels
{
    public class GoodsReceiptMaster
    {
        public int BranchId { get; set; }
        public DateTime CreatedAt { get; set; }
        public TenantCurrency Currency { get; set; }
        public int CurrencyId { get; set; }
        public string CustomFieldData { get; set; }
        public string Details { get; set; }
        public decimal ExchangeRate { get; set; }
        public string FullVchNo { get; set; }
        public int Id { get; set; }
        public string Note { get; set; }
        public int ProjectId { get; set; }
        public string RefNumber { get; set; }
        public int SourcePurchaseOrderId { get; set; }
        public GoodsReceiptStatus Status { get; set; }
        public string StatusName { get; set; }
        public decimal TotalAmountWithTax { get; set; }
        public int UserIdAdd { get; set; }
        public int UserIdModify { get; set; }
        public DateTime VchDateTime { get; set; }
        public int VchNo { get; set; }
        public int VchTypeId { get; set; }
        public Client Vendor { get; set; }
        public int VendorId { get; set; }
        public int WarehouseId { get; set; }
        public Project project { get; set; }
    }
}
