using FiscalApp.Models.MasterModels;

namespace FiscalApp.Models
{
    public class VoucherType
    {
        public const int BankReconciliation = 1;
        public const int BuildAssembly = 2;
        public string Code { get; set; }
        public List<VoucherTypeCustomFieldConfig> CustomFields { get; set; }
        public const int CustomerPayment = 5;
        public VoucherTypeDefaultData DefaultData { get; set; }
        public string Description { get; set; }
        public const int FundTransfer = 8;
        public int Id { get; set; }
        public bool IsUserDefined { get; set; }
        public const int LandedCostAllocation = 11;
        public string Name { get; set; }
        public const int PDCPayment = 13;
        public string PrefixString { get; set; }
        public int SufixLength { get; set; }
        public const int VendorCreditRefund = 16;
        public const int VendorPayment = 17;
        public int accountPostingMethod { get; set; }
    }
}
