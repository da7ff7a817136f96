namespace FiscalApp.Models.PosModels
{
    public class PosShiftReport
    {
        public int BillCount { get; set; }
        public decimal CashIn { get; set; }
        public decimal CashOut { get; set; }
        public decimal CashRefunds { get; set; }
        public decimal CashSales { get; set; }
        public decimal DiscountTotal { get; set; }
        // what the drawer should hold: the float, cash taken and cash moved in, less cash refunded and moved out
        public decimal ExpectedCash => (Shift?.OpeningFloat ?? 0) + CashSales - CashRefunds + CashIn - CashOut;
        public DateTime GeneratedAt { get; set; }
        public int RefundCount { get; set; }
        public decimal RefundTotal { get; set; }
        public decimal RoundOffTotal { get; set; }
        public decimal SalesTotal { get; set; }
        public PosShift Shift { get; set; }
        public decimal TaxTotal { get; set; }
        public List<PosShiftTenderLine> Tenders { get; set; } = new();
        public decimal TipsTotal { get; set; }
    }
}
