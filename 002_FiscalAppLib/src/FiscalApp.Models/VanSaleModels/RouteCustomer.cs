namespace FiscalApp.Models.VanSaleModels
{
    public class RouteCustomer
    {

    }
}
