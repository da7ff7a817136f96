/*
 * Numbers a van's day as open (1) or closed (2).
 */
namespace FiscalApp.Models.VanSaleModels
{
    public class Man_DayEnd
    {
        public enum VanDayStatus
        {
            Open = 1,
            Closed = 2,
        }
    }
}
