namespace FiscalApp.Models.HrModels
{
    // One line of an attendance Excel file: the employee's attendance code, the day, and the time in and out.
    public class AttendanceImportRow
    {
        public int RowNo { get; set; }
        public string? AttendanceCode { get; set; }
        public int? EmployeeId { get; set; }
        public string? EmployeeName { get; set; }
        public DateTime WorkDate { get; set; }
        public TimeSpan? TimeIn { get; set; }
        public TimeSpan? TimeOut { get; set; }
        public string? Error { get; set; }
    }
}
