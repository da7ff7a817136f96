namespace FiscalMigrationTool.OpeningBalances;

/// <summary>Which accounts' opening balance is being carried across.</summary>
public enum AccountBalanceGroup
{
    /// <summary>Cash, bank and other accounts that back no customer, vendor or product.</summary>
    General,

    /// <summary>Income and expense accounts.</summary>
    ProfitAndLoss,

    /// <summary>Receivable and payable accounts that back a customer or vendor.</summary>
    CustomerVendor,

    /// <summary>Product accounts.</summary>
    Inventory,

    /// <summary>Accounts that are not postable.</summary>
    NonPosting
}
