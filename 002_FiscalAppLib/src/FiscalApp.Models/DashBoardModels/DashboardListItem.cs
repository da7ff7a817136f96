/*
 * A dashboard list entry: label, optional sub-label, amount, days overdue and the id it refers to.
 */
namespace FiscalApp.Models.DashBoardModels
{
    public class DashboardListItem
    {
        public decimal Amount { get; set; }
        public int DaysOverdue { get; set; }
        public string Label { get; set; }
        public int RefId { get; set; }
        public string? SubLabel { get; set; }
    }
}
