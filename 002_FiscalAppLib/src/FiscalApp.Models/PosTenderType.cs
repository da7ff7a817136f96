namespace FiscalApp.Models
{
    public enum PosTenderType
    {
        Cash = 1,
    }
}
