namespace FiscalApp.Models.DashBoardModels
{
    public class DashboardAccountRow
    {
        public string AccName { get; set; }
        public decimal Balance { get; set; }
    }
}
