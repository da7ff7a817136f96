/*
 * Holds one customer or vendor balance: old identity and balance, then the new client match,
 * problems and posting result; the row is ready only while Problem is null.
 */
namespace FiscalMigrationTool.OpeningBalances;


public class ClientBalance
{
    public long OldClientId { get; set; }
    public string ClientCode { get; set; } = "";
    public string ClientName { get; set; } = "";
    public bool IsCustomer { get; set; }
    public string OldType { get; set; } = "";


    public decimal Balance { get; set; }
    public decimal? CacheBalance { get; set; }
    /// <summary>
    /// True whenever CacheBalance holds a value, whatever that value is.
    /// </summary>
    public bool CacheDisagrees => CacheBalance != null;


    public int? NewClientId { get; set; }
    public decimal? ExistingOpeningBalance { get; set; }
    public string? Problem { get; set; }
    public string? PostedVchNo { get; set; }
    public string? PostResult { get; set; }
    public bool Ready => Problem == null;
}
