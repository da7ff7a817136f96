namespace FiscalApp.Models.HrModels
{
    public class AttendanceDevice
    {

    }
}
