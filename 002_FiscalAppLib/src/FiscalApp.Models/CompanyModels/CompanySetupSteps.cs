/*
 * Named values for a company's setup progress; TablesCreated is 1.
 */
namespace FiscalApp.Models.CompanyModels
{
    // TblCompanies.SetupStep
    public enum CompanySetupSteps
    {
        TablesCreated = 1,
    }
}
