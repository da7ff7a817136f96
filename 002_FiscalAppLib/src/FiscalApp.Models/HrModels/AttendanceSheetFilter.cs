namespace FiscalApp.Models.HrModels
{
    public class AttendanceSheetFilter
    {

    }
}
