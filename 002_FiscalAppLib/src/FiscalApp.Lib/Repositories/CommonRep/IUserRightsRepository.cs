/*
 * Answers whether a user holds a given right type on an application activity.
 */
using FiscalApp.Models;

namespace FiscalApp.Lib.Repositories.CommonRep
{
    public interface IUserRightsRepository
    {
        Task<bool> IsAuthorizedAsync(int userId, AppActivity activity, RightType rightType);
    }
}
