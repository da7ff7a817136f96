namespace FiscalApp.Models.HrModels
{
    public class AttendanceImportRequest
    {

    }
}
