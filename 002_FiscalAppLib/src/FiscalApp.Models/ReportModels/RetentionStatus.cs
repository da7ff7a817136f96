/*
 * Retention statuses numbered 1 to 4, from Lapsed through Returning.
 */
namespace FiscalApp.Models.ReportModels
{
    public enum RetentionStatus
    {
        Lapsed = 1,
        New,
        Retained,
        Returning,
    }
}
