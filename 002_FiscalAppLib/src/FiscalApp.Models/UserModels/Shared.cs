namespace FiscalApp.Models.UserModels
{
    public class Shared
    {
        public static string FiscalSetting { get; set; }
    }
}
