/*
 * A tenant voucher type reduced to its id and optional code.
 */
namespace FiscalApp.Models.CompanyModels
{
    public class TenantVoucherTypeItem
    {
        public string? Code { get; set; }
        public int Id { get; set; }
    }
}
