/*
 * Prefix and digit count for numbering one voucher type's documents.
 */
namespace FiscalApp.Models.CompanyModels
{
    public class SetupNumbering
    {
        public int Digits { get; set; }
        public string? Prefix { get; set; }
        public int VchTypeId { get; set; }
    }
}
