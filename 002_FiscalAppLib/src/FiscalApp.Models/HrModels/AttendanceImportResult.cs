namespace FiscalApp.Models.HrModels
{
    public class AttendanceImportResult
    {

    }
}
