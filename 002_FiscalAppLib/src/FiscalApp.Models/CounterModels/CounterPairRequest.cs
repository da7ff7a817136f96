/*
 * Asks to pair a counter device with a branch, sending device name and app version, optionally
 * with a ReplaceToken.
 */
namespace FiscalApp.Models.CounterModels
{
    public class CounterPairRequest
    {
        public string AppVersion { get; set; }
        public int BranchId { get; set; }
        public string DeviceName { get; set; }
        public string? ReplaceToken { get; set; }
    }
}
