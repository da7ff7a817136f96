/*
 * Maps each payroll run status to the text shown for it.
 */
using FiscalApp.Models.HrModels;

namespace FiscalApp.Lib.Repositories.HrRepo;

/// <summary>
/// Display names of a payroll run's status.
/// </summary>
public static class PayrollNames
{
    /// <summary>
    /// Statuses without a case of their own fall back to the enum member's name.
    /// </summary>
    public static string StatusName(PayrollRunStatus status) => status switch
    {
        PayrollRunStatus.Draft => "Draft",
        PayrollRunStatus.Approved => "Approved",
        PayrollRunStatus.Posted => "Posted",
        PayrollRunStatus.Cancelled => "Cancelled",
        _ => status.ToString()
    };
}
