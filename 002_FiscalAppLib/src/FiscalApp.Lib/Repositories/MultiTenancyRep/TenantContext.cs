/*
 * Per-connection tenant settings with the same members as MasterTenantContext but no constructor,
 * so the connection string stays null until it is assigned. Every assignment passes through
 * DbConnectionSecurity.Secure, and the getter returns the secured value rather than the one that
 * was assigned.
 */
using FiscalApp.Models;
using FiscalApp.Models.CompanyModels;
using FiscalApp.Lib.MySqlLib;
using Dapper;

namespace FiscalApp.Lib.Repositories.MultiTenancyRep
{
    // Tenant context — holds for each DB connection  
    public class TenantContext : ITenantContext
    {
        // ACTIVE DATA MULTY TENANCY
        private string _connectionString;

        public string ConnectionString
        {
            get { return _connectionString; }
            set { _connectionString = DbConnectionSecurity.Secure(value); }
        }



        public int? CompanyId { get; set; }

        public int? AuthenticatedUserId { get; set; }

        public bool PosEnabled { get; set; }

        public bool FixedAssetsEnabled { get; set; }

        public bool PayrollEnabled { get; set; }

        public int MaxBranchLimit { get; set; }

        public int MaxUserLimit { get; set; }

        /// <summary>
        /// The van and employee limits default to -1, while the branch and user limits default to
        /// 0.
        /// </summary>
        public int MaxVanLimit { get; set; } = -1;

        public int MaxEmployeeLimit { get; set; } = -1;


    }
}
