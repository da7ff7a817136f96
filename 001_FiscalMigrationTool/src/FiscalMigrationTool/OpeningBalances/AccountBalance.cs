namespace FiscalMigrationTool.OpeningBalances;

/// <summary>
/// One account's balance as it stood in the old closing balance, together with where its closing account has been
/// mapped to in the new database.
/// </summary>
public class AccountBalance
{
    /// <summary>The closing account's own id in the old database.</summary>
    public long OldAccountId { get; set; }

    public string AccNumber { get; set; } = "";
    public string AccName { get; set; } = "";
    public string TypeName { get; set; } = "";

    /// <summary>The old system's account type code — it decides the side each one is posted to.</summary>
    public int AccTypeId { get; set; }
    /// <summary>
    /// Set from the old account type and the old default accounts. It decides whether the row can
    /// be posted here.
    /// </summary>
    public AccountBalanceGroup Group { get; set; }

    /// <summary>Positive when it is debited, negative when it is credited.</summary>
    public decimal DrMinusCr { get; set; }

    /// <summary>
    /// Exactly one of Debit and Credit is non-zero. For example, DrMinusCr -250 gives Debit 0 and
    /// Credit 250.
    /// </summary>
    public decimal Debit => DrMinusCr > 0 ? DrMinusCr : 0;
    public decimal Credit => DrMinusCr < 0 ? -DrMinusCr : 0;

    /// <summary>The account's own ledger total, in accounting terms (+ means debited), when it has entries.</summary>
    public decimal? LedgerDrMinusCr { get; set; }

    /// <summary>The ledger total is only kept when it disagrees with the balance table.</summary>
    public bool LedgerMismatch => LedgerDrMinusCr != null;

    /// <summary>
    /// After ReadAsync, every row with Ready true has this set, because unmapped rows always get a
    /// Problem.
    /// </summary>
    public int? NewAccountId { get; set; }
    public string? NewAccount { get; set; }

    /// <summary>An English reason this row will not be posted (closed account, no mapping, subgroup band, …); <c>null</c> when it will be.</summary>
    public string? Problem { get; set; }

    /// <summary>
    /// Only Ready rows go into the voucher.
    /// </summary>
    public bool Ready => Problem == null;
}
