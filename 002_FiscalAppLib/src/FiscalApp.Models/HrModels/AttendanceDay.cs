namespace FiscalApp.Models.HrModels
{
    public class AttendanceDay
    {

    }
}
