namespace FiscalApp.Models.HrModels
{
    // TblEmployeeHr.SocialInsuranceScheme
    public enum SocialInsuranceScheme
    {
        None = 0,
        Gpssa = 4,
        GpssaManager = 5,
    }
}
