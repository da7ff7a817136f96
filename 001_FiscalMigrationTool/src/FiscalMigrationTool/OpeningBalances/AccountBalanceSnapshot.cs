namespace FiscalMigrationTool.OpeningBalances;

/// <summary>
/// The opening balances that would be — or have been — put in. Several dates can each have a voucher for
/// the same balances, so they are kept apart by <see cref="ClosingDate"/>.
/// </summary>
public class AccountBalanceSnapshot
{
    /// <summary>
    /// ReadAsync stores the date only, with no time part.
    /// </summary>
    public DateTime ClosingDate { get; init; }
    public bool IncludeProfitAndLoss { get; init; }

    /// <summary>The "Balance As At" equity account the totals are balanced against; <c>null</c> when there are no party rows.</summary>
    public int? EquityAccountId { get; set; }
    public string? EquityAccount { get; set; }

    public List<AccountBalance> Rows { get; } = new();

    /// <summary>
    /// An opening-balance voucher already on this date — <c>(Id, VchNo, Date)</c> — when there is one, so the
    /// panel can say what is already there before anything is changed.
    /// </summary>
    public (int Id, string VchNo, DateTime Date)? ExistingVoucher { get; set; }

    /// <summary>
    /// BalancingAmount sums these rows. Ready nets of +1,000 and -600 give -400, which is posted as
    /// a credit to equity.
    /// </summary>
    public IEnumerable<AccountBalance> Ready => Rows.Where(r => r.Problem == null);

    /// <summary>The amount that would make the posted rows balance to nothing.</summary>
    public decimal BalancingAmount => -Ready.Sum(r => r.DrMinusCr);
}
