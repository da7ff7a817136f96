/*
 * Asks to record a punch by hand for an employee, at a given time and direction.
 */
namespace FiscalApp.Models.HrModels
{
    public class ManualPunchRequest
    {
        public int EmployeeId { get; set; }
        public DateTime PunchTime { get; set; }
        public PunchDirection Direction { get; set; }
    }
}
