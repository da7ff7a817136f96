namespace FiscalApp.Models.CounterModels
{
    public class CounterWarehouseStock
    {

    }
}
