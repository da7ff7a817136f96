namespace FiscalApp.Models
{
    // TblPosTender.TenderType, as the default tenders are seeded
    public enum PosTenderType
    {
        Cash = 1,
        Card = 2,
    }
}
