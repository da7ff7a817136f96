/*
 * Payroll and attendance settings: accounts for salaries and social insurance, overtime and
 * rest-day overtime rates, working hours, grace and break minutes, the day basis, employer bank
 * and registration ids, and the weekend days.
 */
namespace FiscalApp.Models.HrModels
{
    public class PayrollSetting
    {
        public bool AbsenceFromAttendance { get; set; }
        public int? AccIdSalariesPayable { get; set; }
        public int? AccIdSocialInsuranceExpense { get; set; }
        public int? AccIdSocialInsurancePayable { get; set; }
        public int BreakMinutes { get; set; }
        public int DayBasis { get; set; }
        public string? EmployerBankRoutingCode { get; set; }
        public string? EmployerMolId { get; set; }
        public string? GosiEstablishmentNo { get; set; }
        public int LateGraceMinutes { get; set; }
        public bool OvertimeFromAttendance { get; set; }
        public decimal OvertimeRate { get; set; }
        public decimal OvertimeRateRestDay { get; set; }
        // the weekend days of WeekendDays ("5,6": 0 = Sunday … 6 = Saturday), as the settings page edits them
        public List<DayOfWeek> Weekend
        {
            // Parsed once and cached; a null or empty WeekendDays gives an empty list, each entry
            // is trimmed, and a non-numeric entry makes int.Parse throw. Once cached, later
            // changes to WeekendDays are not seen.
            get => _weekend ??= (WeekendDays ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(d => (DayOfWeek)int.Parse(d.Trim())).ToList();
            // Setting replaces only the cached list; WeekendDays keeps its old text.
            set => _weekend = value;
        }
        private List<DayOfWeek>? _weekend;
        public string WeekendDays { get; set; }
        public TimeSpan WorkEnd { get; set; }
        public TimeSpan WorkStart { get; set; }
    }
}
