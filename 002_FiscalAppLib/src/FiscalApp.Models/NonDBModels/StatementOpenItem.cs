namespace FiscalApp.Models.NonDBModels
{
    public class StatementOpenItem
    {
        public decimal AmountPaid { get; set; }
        public int BalanceDue { get; set; }
        public int DaysOverdue { get; set; }
        public DateTime DueDate { get; set; }
        public string FullVchNo { get; set; }
        public decimal OriginalAmount { get; set; }
        public DateTime? VchDateTime { get; set; }
    }
}
