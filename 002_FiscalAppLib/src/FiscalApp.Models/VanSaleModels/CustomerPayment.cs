/*
 * Van status Confirmed takes its number from CustomerPaymentStatus.Completed.
 */
namespace FiscalApp.Models.VanSaleModels
{
    public class CustomerPayment
    {
        public enum VanStatus
        {
            Confirmed = (int)CustomerPaymentStatus.Completed,
        }
    }
}
