namespace FiscalApp.Models.TransModels
{
    public enum MemorizedFrequency
    {
        Annually = 1,
        Monthly,
        SemiAnnually,
        Value,
        Weekly,
    }
}
