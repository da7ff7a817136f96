/*
 * Social insurance schemes; None is 0, and the Saudi GOSI scheme has two separate values alongside
 * the non-Saudi one.
 */
namespace FiscalApp.Models.HrModels
{
    // TblEmployeeHr.SocialInsuranceScheme
    public enum SocialInsuranceScheme
    {
        None = 0,
        GosiSaudi = 1,
        GosiSaudiFromJul2024 = 2,
        GosiNonSaudi = 3,
        Gpssa = 4,
        GpssaManager = 5,
        GccNational = 6,
    }
}
