namespace FiscalApp.Models.HrModels
{
    public class AttendancePunch
    {

    }
}
