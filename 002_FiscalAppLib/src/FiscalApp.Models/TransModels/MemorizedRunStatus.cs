/*
 * Outcome of one memorized transaction run: Posted (1) or Skipped (2).
 */
namespace FiscalApp.Models.TransModels
{
    public enum MemorizedRunStatus
    {
        Posted = 1,
        Skipped,
    }
}
