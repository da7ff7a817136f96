/*
 * A company's template for a voucher type, with its name and default flag.
 */
namespace FiscalApp.Models.CompanyModels
{
    public class CompanyTemplateItem
    {
        public int Id { get; set; }
        public int VchTypeId { get; set; }
        public string Name { get; set; }
        public string? VoucherTypeName { get; set; }
        public bool IsDefault { get; set; }
    }
}
