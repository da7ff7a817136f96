/*
 * Carries only the agent's application version string.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosAgentHello
    {
        public string AppVersion { get; set; }
    }
}
