namespace FiscalApp.Models.HrModels
{
    public class PunchDirection
    {

    }
}
