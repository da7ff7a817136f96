/*
 * Options for a WPS file: whether the control record comes first, and an optional subset of
 * payroll employees.
 */
namespace FiscalApp.Models.HrModels
{
    public class WpsFileRequest
    {
        public bool ControlRecordFirst { get; set; }
        public List<int>? PayrollEmployeeIds { get; set; }
    }
}
