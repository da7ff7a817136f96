using FiscalMigrationTool.Infrastructure;

namespace FiscalMigrationTool.Config;

/// <summary>
/// Runtime options for one migration run.
/// </summary>
public class MigrationOptions
{
    /// <summary>Customer the data belongs to.</summary>
    public string CustomerName { get; set; } = "";
    public string OldAppConnectionString { get; set; } = "";
    public string NewAppConnectionString { get; set; } = "";
    public int SourceCompanyId { get; set; }
    /// <summary>
    /// Nullable, unlike the other default ids, so it may be left unset.
    /// </summary>
    public int? DefaultWarehouseId { get; set; }
    public int DefaultPaymentAccountId { get; set; }
    public int DefaultCurrencyId { get; set; }

    // Existing app user the migrated records are attributed to.
    public int FiscalAppUserId { get; set; }

    /// <summary>
    /// Defaults to true, so a run that does not set this explicitly is a test run.
    /// </summary>
    public bool DryRun { get; set; } = true;
    /// <summary>
    /// Defaults to 500 when not configured.
    /// </summary>
    public int BatchSize { get; set; } = 500;
    public string LogFilePath { get; set; } = "logs/migration-.log";

    public List<string> StagesToRun { get; set; } = new();

    public int BaseCurrencyId { get; set; }
    public int CountryId { get; set; }
    public int CityId { get; set; }

    // How rows that already exist in the target should be treated, keyed by table name.
    public Dictionary<string, ExistingDataMode> ExistingData { get; set; }
        = new Dictionary<string, ExistingDataMode>(StringComparer.OrdinalIgnoreCase);
}
