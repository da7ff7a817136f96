/*
 * Describes a custom field on a voucher type: its key, label, data type code, a Data string,
 * whether it is optional and a decimal default value.
 */
namespace FiscalApp.Models.MasterModels
{
    public class VoucherTypeCustomFieldConfig
    {
        public string Data { get; set; }
        public int DataType { get; set; }
        public decimal DefaultValue { get; set; }
        public string? FieldKey { get; set; }
        public string FieldLabel { get; set; }
        public bool IsOptional { get; set; }
        public int VchTypeId { get; set; }
    }
}
