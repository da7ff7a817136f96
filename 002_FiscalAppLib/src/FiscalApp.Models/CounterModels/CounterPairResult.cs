/*
 * Pairing outcome: the branch name and the device token handed back.
 */
namespace FiscalApp.Models.CounterModels
{
    public class CounterPairResult
    {
        public string BranchName { get; set; }
        public string DeviceToken { get; set; }
    }
}
