/*
 * A shift is Open as 1 or Closed as 2.
 */
namespace FiscalApp.Models.PosModels
{
    // TblPosShift.Status
    public enum PosShiftStatus
    {
        Open = 1,
        Closed = 2,
    }
}
