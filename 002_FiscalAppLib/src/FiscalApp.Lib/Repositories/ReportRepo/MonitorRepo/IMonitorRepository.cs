using FiscalApp.Models;
using FiscalApp.Models.NonDBModels;
using FiscalApp.Models.ReportModels;

namespace FiscalApp.Lib.Repositories.ReportRepo.MonitorRepo
{
    /// <summary>
    /// Read-only queries behind the System Monitor: activity feed, 30s KPIs,
    /// stuck-document alerts and the login log. Everything here is a report
    /// — it never writes and never references SQLGenie.
    /// </summary>
    public interface IMonitorRepository
    {
        /// <summary>One page of newest-first activity, filtered server-side.</summary>
        Task<List<MonitorActivityRow>> GetFeedAsync(MonitorFeedRequest request, List<int> branchIds);

        /// <summary>30-second KPI startup load (no login join, no user list materialisation).</summary>
        Task<MonitorSummary> GetSummaryAsync(List<int> branchIds, int utcOffsetMinutes);

        /// <summary>
        /// Operational alert groups: issued-but-unprinted deliveries, bills waiting
        /// on warehouse (packing), and (optional) cash-only default-customer /
        /// default-warehouse sales that would otherwise never reach the alert panel.
        /// The cash-only groups default OFF — this is opt-in via settings.
        /// </summary>
        Task<List<MonitorAlertGroup>> GetAlertsAsync(MonitorAlertSettings settings, List<int> branchIds, List<int> warehouseIds);

        /// <summary>Who logged in, from where, devices and duration.</summary>
        Task<List<LoginSessionRow>> GetLoginsAsync(MonitorLoginRequest request, List<int> branchIds, int utcOffsetMinutes);

        /// <summary>Stamps LastActivity on the caller's open login session (presence).</summary>
        Task TouchLoginAsync(long loginSessionId, int userId);

        /// <summary>Builds the delivery-print alert group from an already-fetched issued-delivery
        /// list, so the caller can ALSO reuse those raw rows afterwards for the delivery
        /// missing-return-ack alert (and any future one) instead of querying the same
        /// expensive document list a second time in the same refresh.</summary>
        MonitorAlertGroup BuildDispatchAlert(List<DispatchDocumentRow> rows, DateTime today);

        /// <summary>Same pattern for packing: build the awaiting-packing alert group from an
        /// already-fetched row list.</summary>
        MonitorAlertGroup BuildAwaitingPackingAlert(List<AwaitingPackingRow> rows);
    }
}
