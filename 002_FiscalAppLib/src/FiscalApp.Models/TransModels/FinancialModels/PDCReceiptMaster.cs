using FiscalApp.Models;

namespace FiscalApp.Models.TransModels.FinancialModels
{
    public class PDCReceiptMaster
    {
        public List<PDCReceiptDetail> Allocations { get; set; }
        public decimal Amount { get; set; }
        public int BranchId { get; set; }
        public DateTime ChequeDate { get; set; }
        public string? ChequeNumber { get; set; }
        public int CurrencyId { get; set; }
        public int CustomerId { get; set; }
        public string DraweeBankName { get; set; }
        public decimal ExchangeRate { get; set; }
        public string FullVchNo { get; set; }
        public int Id { get; set; }
        public string Note { get; set; }
        public PDCReceiptStatus Status { get; set; }
        public int UserIdAdd { get; set; }
        public int? UserIdModify { get; set; }
        public DateTime VchDateTime { get; set; }
        public int VchNo { get; set; }
        public int VchTypeId { get; set; }
    }
}
