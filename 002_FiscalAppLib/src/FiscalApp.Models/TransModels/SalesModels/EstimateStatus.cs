/*
 * Estimate states, numbered 1 to 5.
 */
namespace FiscalApp.Models.TransModels.SalesModels
{
    // TblEstimateMaster.Status
    public enum EstimateStatus
    {
        Draft = 1,
        Sent = 2,
        Accepted = 3,
        Declined = 4,
        Converted = 5,
        /// <summary>
        /// This is an alias, not a new state: both names equal 5, so parsing either name gives the
        /// same value, and formatting 5 may print either name.
        /// </summary>
        FullyConverted = Converted,
    }
}
