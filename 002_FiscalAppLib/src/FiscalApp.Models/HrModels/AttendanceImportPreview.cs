namespace FiscalApp.Models.HrModels
{
    public class AttendanceImportPreview
    {

    }
}
