namespace FiscalApp.Models.MasterModels
{
    public static class CurrentSubscriptionModule
    {
        public static bool FixedAssetsEnabled { get; set; }
    }
}
