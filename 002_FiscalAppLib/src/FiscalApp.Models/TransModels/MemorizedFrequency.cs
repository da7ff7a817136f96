/*
 * Repeat schedules for memorized transactions, Weekly 1 through Annually 4.
 */
namespace FiscalApp.Models.TransModels
{
    public enum MemorizedFrequency
    {
        Weekly = 1,
        Monthly = 2,
        SemiAnnually = 3,
        Annually = 4,
    }
}
