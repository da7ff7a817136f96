namespace FiscalApp.Models.PosModels
{
    public class PosBill
    {
        public string BranchName { get; set; }
        public List<PosBillCheck> Checks { get; set; } = new();
        public string CompanyName { get; set; }
        public string CompanyNameRegional { get; set; }
        public int Guests { get; set; }
        public int OrderNo { get; set; }
        public DateTime PrintedAt { get; set; }
        public decimal RoundOffAmount { get; set; }
        public string TableName { get; set; }
        public decimal TaxAmount { get; set; }
        public decimal TaxableAmount { get; set; }
        public decimal TotalAmount { get; set; }
        public string WaiterName { get; set; }
    }
}
