/*
 * Lists how collections can be grouped; values run from 1 to 3.
 */
namespace FiscalApp.Models.ReportModels
{
    public enum CollectionDimension
    {
        Branch = 1,
        Customer,
        PaymentMethod,
    }
}
