namespace FiscalApp.Models
{
    public enum Regime
    {
        Phase2 = 1,
    }
}
