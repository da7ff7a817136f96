/*
 * A plain holder for a tenant's connection string and its module flags and limits. Unlike the
 * context classes, its connection string is stored without passing through
 * DbConnectionSecurity.Secure.
 */
namespace FiscalApp.Lib.Repositories.MultiTenancyRep
{
    public class TenantAccess
    {
        public string ConnectionString { get; set; } = "";

        public bool PosEnabled { get; set; }

        public bool FixedAssetsEnabled { get; set; }

        public bool PayrollEnabled { get; set; }

        public int MaxBranchLimit { get; set; }

        public int MaxUserLimit { get; set; }

        /// <summary>
        /// The van and employee limits default to -1, unlike the branch and user limits.
        /// </summary>
        public int MaxVanLimit { get; set; } = -1;

        public int MaxEmployeeLimit { get; set; } = -1;
    }
}
