/*
 * One source line for prepaid assets: document number and date, reference type and id, account,
 * branch, optional vendor, narration, and its Amount next to a Registered amount.
 */
namespace FiscalApp.Models.AssetModels
{
    public class PrepaidSourceLine
    {
        public int AccId { get; set; }
        public string AccName { get; set; }
        public decimal Amount { get; set; }
        public int BranchId { get; set; }
        public string? BranchName { get; set; }
        public DateTime DocDate { get; set; }
        public string DocNo { get; set; }
        public string? Narration { get; set; }
        public int RefTrId { get; set; }
        public string RefType { get; set; }
        public decimal Registered { get; set; }
        public int? VendorId { get; set; }
        public string? VendorName { get; set; }
    }
}
