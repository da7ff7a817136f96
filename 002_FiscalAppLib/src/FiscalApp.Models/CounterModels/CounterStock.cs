namespace FiscalApp.Models.CounterModels
{
    public class CounterStock
    {

    }
}
