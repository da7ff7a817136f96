/*
 * Kinds of sales target.
 */
namespace FiscalApp.Models.ReportModels
{
    // TblSalesTarget.TargetType
    public enum SalesTargetType
    {
        Company = 1,
        /// <summary>
        /// Monthly is an alias with the same value, 1, as Company.
        /// </summary>
        Monthly = Company,
        Branch = 2,
        Salesman = 3,
    }
}
