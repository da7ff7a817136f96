namespace FiscalApp.Models.HrModels
{
    public class DocumentCustodyEmployeeSummary
    {
        public int Held { get; set; }
        public int InCustody { get; set; }
        public int Overdue { get; set; }
        public int Released { get; set; }
        public int TemporarilyOut { get; set; }
    }
}
