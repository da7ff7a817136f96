/*
 * Stock line statuses; InStock and PendingPack alias values 1 and 2.
 */
namespace FiscalApp.Models
{
    public enum StockStatus
    {
        Available = 1,
        InStock = Available,
        PackingInProgress = 2,
        PendingPack = PackingInProgress,
    }
}
