namespace FiscalApp.Models.HrModels
{
    public enum SocialInsuranceScheme
    {
        Gpssa = 1,
        GpssaManager,
        None,
    }
}
