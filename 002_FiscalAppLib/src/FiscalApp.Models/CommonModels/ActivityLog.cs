namespace FiscalApp.Models.CommonModels
{
    public class ActivityLog
    {

    }
}
