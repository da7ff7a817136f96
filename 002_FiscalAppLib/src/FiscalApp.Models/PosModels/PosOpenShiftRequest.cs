/*
 * Carries the opening cash float given when a shift is opened.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosOpenShiftRequest
    {
        public decimal OpeningFloat { get; set; }
    }
}
