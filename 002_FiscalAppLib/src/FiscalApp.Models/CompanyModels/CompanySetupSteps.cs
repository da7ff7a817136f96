namespace FiscalApp.Models.CompanyModels
{
    public enum CompanySetupSteps
    {
        TablesCreated = 1,
    }
}
