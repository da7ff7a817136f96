/*
 * Answers a pairing with a device token and the terminal's and branch's names.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosPairResult
    {
        public string BranchName { get; set; }
        public string DeviceToken { get; set; }
        public int TerminalId { get; set; }
        public string TerminalName { get; set; }
    }
}
