namespace FiscalApp.Models.VanSaleModels
{
    public class Man_DayEnd
    {
        public static string VanDayStatus { get; set; }
    }
}
