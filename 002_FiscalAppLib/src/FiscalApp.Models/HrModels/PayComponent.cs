/*
 * A pay component definition: code and names, earning or deduction kind, calculation type with an
 * optional percent, a system role, sort order, and an optional account. Flags say whether it
 * counts in end-of-service, leave and social insurance wages, is prorated by days, is variable
 * pay, and is active or in use.
 */
namespace FiscalApp.Models.HrModels
{
    public class PayComponent
    {
        public int? AccId { get; set; }
        public string? AccName { get; set; }
        public bool InUse { get; set; }
        public PayCalcType CalcType { get; set; }
        public string Code { get; set; }
        public int Id { get; set; }
        public bool InEndOfServiceWage { get; set; }
        public bool InLeaveWage { get; set; }
        public bool InSocialInsuranceWage { get; set; }
        public bool IsActive { get; set; }
        public bool IsVariablePay { get; set; }
        public PayComponentKind Kind { get; set; }
        public string Name { get; set; }
        public decimal? Percent { get; set; }
        public bool ProratedByDays { get; set; }
        public string? RegionalName { get; set; }
        public int SortOrder { get; set; }
        public PayComponentRole SystemRole { get; set; }
    }
}
