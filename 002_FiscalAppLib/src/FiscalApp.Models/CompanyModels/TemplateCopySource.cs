/*
 * A template offered as a copy source: id, name, description, built-in flag, its voucher type id,
 * code and name, and an optional suggested target voucher type.
 */
namespace FiscalApp.Models.CompanyModels
{
    public class TemplateCopySource
    {
        public string Description { get; set; }
        public int Id { get; set; }
        public bool IsBuiltIn { get; set; }
        public string Name { get; set; }
        public int? SuggestedTargetVchTypeId { get; set; }
        public int VchTypeId { get; set; }
        public string? VoucherTypeCode { get; set; }
        public string VoucherTypeName { get; set; }
    }
}
