/*
 * Setup step values; only MasterData, numbered 2, is defined.
 */
namespace FiscalApp.Models.UserModels
{
    // TblCompanies.SetupStep
    public enum SetupStep
    {
        MasterData = 2,
    }
}
