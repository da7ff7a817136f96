namespace FiscalApp.Models.TransModels.SalesModels
{
    public enum SalesOrderStatus
    {
        Draft = 1,
    }
}
