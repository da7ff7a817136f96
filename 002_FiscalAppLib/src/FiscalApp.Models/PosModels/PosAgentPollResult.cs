/*
 * Returns the results of an agent's poll: its branch name, a list of jobs and the branch's
 * printers.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosAgentPollResult
    {
        public string BranchName { get; set; }
        public List<PosAgentJob> Jobs { get; set; }
        public List<PosAgentPrinter> Printers { get; set; }
    }
}
