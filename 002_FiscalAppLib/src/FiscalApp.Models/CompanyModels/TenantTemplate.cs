/*
 * Describes one tenant template: optional HTML, name and subject, page size and orientation, an
 * IsDefault flag, and the voucher type by id and name.
 */
namespace FiscalApp.Models.CompanyModels
{
    public class TenantTemplate
    {
        public string? Html { get; set; }
        public int Id { get; set; }
        public bool IsDefault { get; set; }
        public string? Name { get; set; }
        public string Orientation { get; set; }
        public string PageSize { get; set; }
        public string? Subject { get; set; }
        public int VchTypeId { get; set; }
        public string VoucherTypeName { get; set; }
    }
}
