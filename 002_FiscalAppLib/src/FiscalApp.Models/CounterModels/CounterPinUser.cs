namespace FiscalApp.Models.CounterModels
{
    public class CounterPinUser
    {

    }
}
