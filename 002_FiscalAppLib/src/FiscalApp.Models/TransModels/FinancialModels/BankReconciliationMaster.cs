namespace FiscalApp.Models.TransModels.FinancialModels
{
    public class BankReconciliationMaster
    {
        public int BankAccId { get; set; }
        public List<BankReconciliationCandidateLine> CandidateLines { get; set; }
        public DateTime StatementDate { get; set; }
    }
}
