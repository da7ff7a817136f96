/*
 * Holds one party group's aged balance: a current amount, four numbered buckets and the total,
 * with how many members it covers.
 */
namespace FiscalApp.Models.ReportModels
{
    public class GroupAgingRow
    {
        public decimal Bucket1 { get; set; }
        public decimal Bucket2 { get; set; }
        public decimal Bucket3 { get; set; }
        public decimal Bucket4 { get; set; }
        public decimal Current { get; set; }
        public int GroupId { get; set; }
        public string GroupName { get; set; }
        public int MemberCount { get; set; }
        public decimal Total { get; set; }
    }
}
