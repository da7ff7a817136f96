/*
 * An employee's HR record: contract type and dates, identity documents with their numbers and
 * expiry dates, bank details and salary payment method, social insurance scheme and number, shift
 * times, and placement by branch, department, designation, project and nationality. InPayroll
 * flags payroll membership, and LeftDate with LeftReason record leaving.
 */
namespace FiscalApp.Models.HrModels
{
    public class EmployeeHr
    {
        public string? AttendanceCode { get; set; }
        public string? BankName { get; set; }
        public string? BankRoutingCode { get; set; }
        public int? BranchId { get; set; }
        public DateTime? ContractEndDate { get; set; }
        /// <summary>
        /// A non-nullable enum, so a new instance holds 0, which is neither OpenEnded nor Limited
        /// until set.
        /// </summary>
        public HrContractType ContractType { get; set; }
        public DateTime? DateOfBirth { get; set; }
        public int? DepartmentId { get; set; }
        public int? DesignationId { get; set; }
        public int EmployeeId { get; set; }
        public string Gender { get; set; }
        public string? Iban { get; set; }
        public DateTime? IdExpiryDate { get; set; }
        public string? IdNumber { get; set; }
        public bool InPayroll { get; set; }
        public DateTime? JoinDate { get; set; }
        public DateTime? LabourCardExpiryDate { get; set; }
        public string? LabourCardNo { get; set; }
        public DateTime? LeftDate { get; set; }
        public string? LeftReason { get; set; }
        public int? NationalityId { get; set; }
        public DateTime? PassportExpiryDate { get; set; }
        public string? PassportNo { get; set; }
        /// <summary>
        /// Also starts at 0, which matches no defined payment method.
        /// </summary>
        public SalaryPaymentMethod PaymentMethod { get; set; }
        public DateTime? ProbationEndDate { get; set; }
        public int? ProjectId { get; set; }
        public string? RegionalName { get; set; }
        public TimeSpan? ShiftEnd { get; set; }
        public TimeSpan? ShiftStart { get; set; }
        public string? SocialInsuranceNo { get; set; }
        /// <summary>
        /// Starts at 0, which is None.
        /// </summary>
        public SocialInsuranceScheme SocialInsuranceScheme { get; set; }
    }
}
