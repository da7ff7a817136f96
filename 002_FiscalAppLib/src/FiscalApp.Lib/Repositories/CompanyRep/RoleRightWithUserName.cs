using FiscalApp.Models.UserModels;

namespace FiscalApp.Lib.Repositories.CompanyRep;

/// <summary>
/// A role right row together with the name of the user it belongs to.
/// </summary>
public class RoleRightWithUserName : RoleRight
{
    /// <summary>
    /// Has no initializer, so it stays null until assigned.
    /// </summary>
    public string UserName { get; set; }
}
