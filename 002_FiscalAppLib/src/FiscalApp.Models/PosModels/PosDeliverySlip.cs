/*
 * Holds a printable slip for a delivery order: company and branch, customer, address and phone,
 * lines, note, total, and a paid flag. Unlike PosBillCheck.Lines, Lines here has no initializer.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosDeliverySlip
    {
        public string BranchName { get; set; }
        public string CompanyName { get; set; }
        public DateTime CreatedAt { get; set; }
        public string CustomerName { get; set; }
        public string DeliveryAddress { get; set; }
        public string DeliveryPhone { get; set; }
        public bool IsPaid { get; set; }
        public List<PosReceiptLine> Lines { get; set; }
        public string Note { get; set; }
        public int OrderNo { get; set; }
        public decimal TotalAmount { get; set; }
    }
}
