namespace FiscalApp.Models.HrModels
{
    public class WpsFileRequest
    {
        public bool ControlRecordFirst { get; set; }
        public string PayrollEmployeeIds { get; set; }
    }
}
