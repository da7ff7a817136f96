/*
 * Run states numbered 1 to 4: draft, approved, posted and cancelled.
 */
namespace FiscalApp.Models.HrModels
{
    public enum PayrollRunStatus
    {
        Draft = 1,
        Approved = 2,
        Posted = 3,
        Cancelled = 4,
    }
}
