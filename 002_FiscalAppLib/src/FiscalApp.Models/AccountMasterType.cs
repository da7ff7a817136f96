namespace FiscalApp.Models
{
    public enum AccountMasterType
    {
        Asset = 1,
        Assets,
        Equity,
        Expense,
        Expenses,
        Income,
        Liabilities,
        Liability,
        NonPosting,
        Revenues,
    }
}
