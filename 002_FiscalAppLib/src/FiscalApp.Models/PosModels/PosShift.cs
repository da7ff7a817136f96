/*
 * A user's shift on one branch and terminal: opening float and time, status, and nullable closing
 * figures for the close time and for counted, expected and variance cash.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosShift
    {
        public int BranchId { get; set; }
        public string BranchName { get; set; }
        public decimal? CashCounted { get; set; }
        public decimal? CashExpected { get; set; }
        public decimal? CashVariance { get; set; }
        public DateTime? ClosedAt { get; set; }
        public int Id { get; set; }
        public DateTime OpenedAt { get; set; }
        public int OpenedOnTerminalId { get; set; }
        public decimal OpeningFloat { get; set; }
        public PosShiftStatus Status { get; set; }
        public string UserName { get; set; }
    }
}
