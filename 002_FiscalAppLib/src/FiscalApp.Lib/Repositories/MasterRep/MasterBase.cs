using Dapper;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;

namespace FiscalApp.Lib.Repositories.MasterRep
{
    /// <summary>
    /// Common base class for master repositories.
    /// </summary>
    public class MasterBase : RepoBase
    {
        /// <summary>
        /// Only forwards the tenant context to RepoBase and adds no members of its own.
        /// </summary>
        public MasterBase(ITenantContext tenantContext) : base(tenantContext) { }
    }
}
