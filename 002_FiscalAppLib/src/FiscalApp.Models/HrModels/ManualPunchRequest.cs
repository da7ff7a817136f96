namespace FiscalApp.Models.HrModels
{
    public class ManualPunchRequest
    {

    }
}
