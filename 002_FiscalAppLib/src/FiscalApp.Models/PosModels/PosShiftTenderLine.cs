/*
 * One tender's totals within a shift: count, amount and tips, with the tender's name and type.
 */
using FiscalApp.Models;

namespace FiscalApp.Models.PosModels
{
    public class PosShiftTenderLine
    {
        public decimal Amount { get; set; }
        public int Count { get; set; }
        public string TenderName { get; set; }
        public PosTenderType TenderType { get; set; }
        public decimal Tips { get; set; }
    }
}
