namespace FiscalApp.Models.HrModels
{
    public class HrDocumentExpiry
    {
        public int DaysLeft { get; set; }
        public DateTime ExpiryDate { get; set; }
    }
}
