namespace FiscalApp.Models.UserModels
{
    public enum SetupStep
    {
        MasterData = 1,
    }
}
