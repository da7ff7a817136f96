/*
 * Returns the paired device's id and the agent token issued for it.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosAgentPairResult
    {
        public string AgentToken { get; set; }
        public int DeviceId { get; set; }
    }
}
