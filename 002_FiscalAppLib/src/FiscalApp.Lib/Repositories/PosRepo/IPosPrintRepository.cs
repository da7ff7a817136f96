/*
 * POS printing contract with two sides: setup of printers, kitchen stations, per-branch
 * group-to-station routes, print templates and agent pairing, plus a job list with retry; and the
 * agent side, which polls for jobs, fetches job data and reports job results and printer checks.
 */
using FiscalApp.Models.PosModels;

namespace FiscalApp.Lib.Repositories.PosRepo
{
    public interface IPosPrintRepository
    {
        Task<IEnumerable<PosPrinter>> GetPrintersAsync();
        Task<int> SavePrinterAsync(PosPrinter model);
        Task DeletePrinterAsync(int id);
        Task<IEnumerable<PosKitchenStation>> GetStationsAsync();
        Task<int> SaveStationAsync(PosKitchenStation model);
        Task DeleteStationAsync(int id);
        Task<IEnumerable<PosGroupStation>> GetGroupStationsAsync(int branchId);
        Task SaveGroupStationsAsync(int branchId, List<PosGroupStation> routes);
        Task<IEnumerable<PosPrintTemplate>> GetTemplatesAsync();
        Task<PosPrintTemplate?> GetTemplateAsync(int id);
        string GetDefaultTemplateHtml(PosPrintType type);
        Task<int> SaveTemplateAsync(PosPrintTemplate model, int userId);
        Task DeleteTemplateAsync(int id);
        Task<PosTemplatePreview> PreviewTemplateAsync(PosPrintTemplate template);
        Task<IEnumerable<PosDevice>> GetAgentsAsync();
        Task<PosAgentPairResult> PairAgentAsync(PosAgentPairRequest request, int userId);
        Task<IEnumerable<PosPrintJob>> GetJobsAsync(int? branchId, int take);
        Task RetryJobAsync(long jobId);
        /// <summary>
        /// An agent token, with optional hello details, resolves to the device id, branch id and
        /// branch name, the same three values PollAsync takes.
        /// </summary>
        Task<(int DeviceId, int BranchId, string BranchName)> ResolveAgentAsync(string agentToken, PosAgentHello? hello);
        Task<PosAgentPollResult> PollAsync(int deviceId, int branchId, string branchName);
        /// <summary>
        /// Job data also needs the agent's UTC offset in minutes.
        /// </summary>
        Task<PosAgentJobData> GetJobDataAsync(int deviceId, int branchId, long jobId, int utcOffsetMinutes);
        Task ReportJobAsync(int branchId, PosAgentJobResult result);
        Task ReportPrintersAsync(int branchId, List<PosAgentPrinterCheck> checks);
    }
}
