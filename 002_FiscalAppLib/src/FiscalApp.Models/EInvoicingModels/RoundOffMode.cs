/*
 * Round-off modes for amounts; the only member is Full, stored as 1.
 */
namespace FiscalApp.Models.EInvoicingModels
{
    public enum RoundOffMode
    {
        Full = 1,
    }
}
