/*
 * Asks to pair a named device with one branch.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosAgentPairRequest
    {
        public int BranchId { get; set; }
        public string DeviceName { get; set; }
    }
}
