using System.Threading.Tasks;
using System.Collections.Generic;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Models.PosModels;

namespace FiscalApp.Lib.Repositories.ReportRepo.PosReportRepo;

/// <summary>
/// Reads behind the POS reports. All spend the book flags in their SQL, so
/// import-migrated history never appears as open POS data.
/// </summary>
public interface IPosReportRepository
{
    /// <summary>
    /// A single method serves every POS report. The report string picks which one, and all share
    /// PosReportRow.
    /// </summary>
    Task<List<PosReportRow>> GetAsync(string report, PosReportFilter filter, List<int> branchIds);
}
