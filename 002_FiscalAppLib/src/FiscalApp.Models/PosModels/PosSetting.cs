/*
 * Settings for the till: optional account ids for cash, cash differences, shift transfers and tips
 * payable; flags for cash rounding, tips and invoice menu items; PIN lockout attempts and minutes;
 * the business day's start hour; the rounding step; a variance approval limit; and a walk-in
 * customer id.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosSetting
    {
        public int? AccIdCash { get; set; }
        public int? AccIdCashDifference { get; set; }
        public int? AccIdShiftTransfer { get; set; }
        public int? AccIdTipsPayable { get; set; }
        public bool AllowMenuItemsOnInvoice { get; set; }
        public int BusinessDayStartHour { get; set; }
        public decimal CashRoundingStep { get; set; }
        public bool EnableCashRounding { get; set; }
        public bool EnableTips { get; set; }
        public int PinLockAttempts { get; set; }
        public int PinLockMinutes { get; set; }
        public decimal VarianceApprovalLimit { get; set; }
        public int? WalkInCustomerId { get; set; }
    }
}
