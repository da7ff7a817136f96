/*
 * Describes a layout template for a voucher type: its HTML content, page size and orientation,
 * default flag, audit user ids and the voucher type's code and name; Id is nullable, unlike
 * VchTypeId.
 */
namespace FiscalApp.Models.MasterModels
{
    public class VoucherTemplate
    {
        public string? HtmlContent { get; set; }
        public int? Id { get; set; }
        public bool IsDefault { get; set; }
        public string? Name { get; set; }
        public string? Orientation { get; set; }
        public string? PageSize { get; set; }
        public int? UserIdAdd { get; set; }
        public int? UserIdModify { get; set; }
        public int VchTypeId { get; set; }
        public string? VoucherTypeCode { get; set; }
        public string? VoucherTypeName { get; set; }
    }
}
