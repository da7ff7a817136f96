namespace FiscalApp.Lib.Repositories.CommonRep;

/// <summary>Outcome of a transaction reset — per-table progress so the caller can show a log.</summary>
public sealed class ResetTransactionsResult
{
    /// <summary>Number of tables it was able to clear.</summary>
    public int TablesCleared { get; set; }

    /// <summary>Tables that don't exist in the tenant's schema (nothing to clear).</summary>
    public List<string> TablesNotFound { get; set; } = new();
}
