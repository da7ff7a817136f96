namespace FiscalApp.Models.ReportModels
{
    public class PdcRow
    {
        public decimal Amount { get; set; }
        public DateTime ChequeDate { get; set; }
        public int DaysToMaturity { get; set; }
        public string MaturityBucket { get; set; }
        public string PartyCode { get; set; }
        public int PartyId { get; set; }
        public string PartyName { get; set; }
        public int Status { get; set; }
        public string StatusText { get; set; }
    }
}
