namespace FiscalApp.Lib.Repositories.MultiTenancyRep
{
    // Tenant context — what every repository reads to reach its DB and plan limits
    public interface ITenantContext
    {
        string ConnectionString { get; set; }

        int? CompanyId { get; set; }

        int? AuthenticatedUserId { get; set; }

        bool PosEnabled { get; set; }

        bool FixedAssetsEnabled { get; set; }

        bool PayrollEnabled { get; set; }

        /// <summary>
        /// The shown implementations default the van and employee limits to -1, but the branch and
        /// user limits to 0.
        /// </summary>
        int MaxBranchLimit { get; set; }

        int MaxUserLimit { get; set; }

        int MaxVanLimit { get; set; }

        int MaxEmployeeLimit { get; set; }
    }
}
