/*
 * Order states, numbered one to six; zero, the default, is not a named value.
 */
namespace FiscalApp.Models.PosModels
{
    public enum PosOrderStatus
    {
        Open = 1,
        Served = 2,
        Settled = 3,
        Voided = 4,
        Merged = 5,
        Abandoned = 6,
    }
}
