/*
 * Employee and employer rates for one part of a scheme from an effective date, with an optional
 * wage cap and an optional wage below which the rate applies.
 */
namespace FiscalApp.Models.HrModels
{
    public class SocialInsuranceRate
    {
        public decimal? AppliesBelowWage { get; set; }
        public DateTime EffectiveFrom { get; set; }
        public decimal EmployeeRate { get; set; }
        public decimal EmployerRate { get; set; }
        public int Id { get; set; }
        public string Part { get; set; }
        public SocialInsuranceScheme Scheme { get; set; }
        public decimal? WageCap { get; set; }
    }
}
