/*
 * Names a shift to print; ShiftId may be null.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosPrintShiftRequest
    {
        public int? ShiftId { get; set; }
    }
}
