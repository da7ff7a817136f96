/*
 * Names the account master types; each plural alias shares its singular's number, so either
 * spelling maps to one stored value.
 */
namespace FiscalApp.Models
{
    // TblAccountTypes.MasterType, as seeded in FiscalApp.Lib/MySqlLib/Database.TenantDefaultData.cs.
    public enum AccountMasterType
    {
        Equity = 1,
        Asset = 2,
        Assets = Asset,
        Liability = 3,
        Liabilities = Liability,
        Expense = 4,
        Expenses = Expense,
        Income = 5,
        Revenues = Income,
        NonPosting = 6,
    }
}
