namespace FiscalApp.Models.VanSaleModels
{
    public static class AppRequestContext
    {
        public static int AuthenticatedUserId { get; set; }
    }
}
