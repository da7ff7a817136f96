using System.Text.RegularExpressions;

namespace FiscalApp.Lib.Repositories.MasterRep
{
    /// <summary>
    /// Groups the reasons typed when invoices are cancelled: a reason's group is its leading part, before
    /// any ":" or " - " detail, written the same way whatever its spacing or case.
    /// </summary>
    public static class InvoiceCancelReasons
    {
        public static string ReasonOf(string? cancelReason)
        {
            var reason = Regex.Replace(cancelReason ?? "", @"\s+", " ").Trim();
            var cut = Regex.Match(reason, @"\s*(:|\s[-–—]\s)");
            if (cut.Success && cut.Index > 0)
                reason = reason[..cut.Index];
            reason = reason.TrimEnd('.', ' ');
            return reason.Length == 0
                ? "No reason given"
                : char.ToUpperInvariant(reason[0]) + reason[1..].ToLowerInvariant();
        }
    }
}
