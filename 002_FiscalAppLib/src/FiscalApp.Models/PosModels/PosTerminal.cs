/*
 * A till's setup: branch, warehouse and voucher type, which of the three order modes it allows and
 * its default, a menu id for each mode, a receipt printer, a cash account and an invoice prefix.
 * PrintSettings holds a template and copy count for each print type, TenderAccounts maps tenders
 * to accounts, and UserIds lists users; all three start empty.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosTerminal
    {
        public int? AccIdCash { get; set; }
        public bool AllowDelivery { get; set; }
        public bool AllowQs { get; set; }
        public bool AllowTs { get; set; }
        public int BranchId { get; set; }
        public bool CanSettle { get; set; }
        public string? Code { get; set; }
        public PosOrderMode DefaultMode { get; set; }
        public int? DeliveryMenuId { get; set; }
        public int Id { get; set; }
        public string? InvoicePrefix { get; set; }
        public bool IsActive { get; set; }
        public string? Name { get; set; }
        public List<PosTerminalPrint> PrintSettings { get; set; } = new();
        public int? QsMenuId { get; set; }
        public int? ReceiptPrinterId { get; set; }
        public List<PosTerminalTender> TenderAccounts { get; set; } = new();
        public int? TsMenuId { get; set; }
        public List<int> UserIds { get; set; } = new();
        public int VchTypeId { get; set; }
        public int WarehouseId { get; set; }
    }
}
