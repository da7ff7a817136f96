namespace FiscalApp.Models.HrModels
{
    public class AttendanceSheet
    {

    }
}
