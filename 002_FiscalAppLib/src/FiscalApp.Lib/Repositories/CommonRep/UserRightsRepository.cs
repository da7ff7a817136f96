/*
 * Exposes the inherited IsUserAuthorizeAsync rights check through IUserRightsRepository, passing
 * user, activity and right type straight through.
 */
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models;
using System.Threading.Tasks;

namespace FiscalApp.Lib.Repositories.CommonRep
{
    public class UserRightsRepository : RepoBase, IUserRightsRepository
    {
        public UserRightsRepository(ITenantContext tenantContext) : base(tenantContext)
        {
        }

        public Task<bool> IsAuthorizedAsync(int userId, AppActivity activity, RightType rightType) =>
            IsUserAuthorizeAsync(userId, activity, rightType);
    }
}
