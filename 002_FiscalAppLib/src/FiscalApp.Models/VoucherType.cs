/*
 * Describes a voucher type: its id, name, code, description, prefix string and suffix length,
 * posting method, custom fields and default data, and whether a user defined it. Its constants
 * give the ids of built-in voucher types, such as CustomerPayment 14 and VendorPayment 7, and sit
 * among the instance properties.
 */
using FiscalApp.Models.MasterModels;

namespace FiscalApp.Models
{
    public class VoucherType
    {
        public const int BankReconciliation = 49;
        public const int BuildAssembly = 24;
        public string Code { get; set; }
        public List<VoucherTypeCustomFieldConfig> CustomFields { get; set; }
        public const int CustomerPayment = 14;
        public VoucherTypeDefaultData DefaultData { get; set; }
        public string Description { get; set; }
        public const int FundTransfer = 25;
        public int Id { get; set; }
        public bool IsUserDefined { get; set; }
        public const int LandedCostAllocation = 40;
        public string Name { get; set; }
        public const int PDCPayment = 48;
        public string PrefixString { get; set; }
        public int SufixLength { get; set; }
        public const int VendorCreditRefund = 41;
        public const int VendorPayment = 7;
        public int accountPostingMethod { get; set; }
    }
}
