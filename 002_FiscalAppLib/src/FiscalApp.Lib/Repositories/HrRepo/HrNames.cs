using FiscalApp.Models.HrModels;

namespace FiscalApp.Lib.Repositories.HrRepo;

/// <summary>
/// Display names of the HR codes stored on the employee's HR card (TblEmployeeHr).
/// </summary>
public static class HrNames
{
    // TblEmployeeHr.PaymentMethod: 1 bank transfer, 2 cash, 3 salary card.
    public static string PaymentMethodName(SalaryPaymentMethod method) => method switch
    {
        SalaryPaymentMethod.BankTransfer => "Bank transfer",
        SalaryPaymentMethod.Cash => "Cash",
        SalaryPaymentMethod.SalaryCard => "Salary card",
        _ => ""
    };

    // TblEmployeeHr.SocialInsuranceScheme: 0 none, 1 GOSI Saudi (before Jul 2024), 2 GOSI Saudi (from Jul 2024),
    // 3 GOSI non-Saudi, 4 GPSSA (from Nov 2023), 5 GPSSA (before Nov 2023), 6 GCC national.
    public static string SchemeName(SocialInsuranceScheme scheme) => scheme switch
    {
        SocialInsuranceScheme.GosiSaudi => "GOSI Saudi (before Jul 2024)",
        SocialInsuranceScheme.GosiSaudiFromJul2024 => "GOSI Saudi (from Jul 2024)",
        SocialInsuranceScheme.GosiNonSaudi => "GOSI non-Saudi",
        SocialInsuranceScheme.Gpssa => "GPSSA (from Nov 2023)",
        SocialInsuranceScheme.GpssaManager => "GPSSA (before Nov 2023)",
        SocialInsuranceScheme.GccNational => "GCC national",
        _ => "None"
    };
}
