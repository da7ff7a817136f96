namespace FiscalApp.Models.VanSaleModels
{
    public class VanDaySession
    {
        public DateTime BusinessDate { get; set; }
        public int Id { get; set; }
        public int VanId { get; set; }
    }
}
