using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.SqlClient;
using MySqlConnector;

namespace FiscalMigrationTool.Config;

/// <summary>
/// Everything about one customer migration, saved between runs so nothing has to be retyped.
///
/// A profile holds real credentials, so it is written to <c>profiles/</c> next to the binary.
/// Passwords are protected with Windows DPAPI and kept in the <c>...Protected</c> fields — they
/// can only be decrypted by the same Windows user account that saved them, so a profile shared
/// off this machine does not expose them.
/// </summary>
public class MigrationProfile
{
    /// <summary>
    /// Protect and Unprotect must use the same entropy bytes. Changing this string leaves every
    /// saved password unreadable, and Unprotect then returns "".
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("FiscalMigrationTool");
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public string CustomerName { get; set; } = "";

    // ---- Old database (source) ------------------------------------------------------------
    public string OldServer { get; set; } = "";
    public string OldDatabase { get; set; } = "";
    public bool OldWindowsAuth { get; set; }
    public string OldUser { get; set; } = "sa";
    /// <summary>
    /// Holds the base64 DPAPI blob, never the password itself. Write it through OldPassword.
    /// </summary>
    public string? OldPasswordProtected { get; set; }
    public int SourceCompanyId { get; set; }
    public string SourceCompanyName { get; set; } = "";   // stored so the summary can show it

    // ---- New database (target, MariaDB) -----------------------------------------------------
    public string NewServer { get; set; } = "";
    /// <summary>
    /// 3306 is the standard MySQL/MariaDB port, used unless the profile says otherwise.
    /// </summary>
    public uint NewPort { get; set; } = 3306;
    public string NewDatabase { get; set; } = "";
    public string NewUser { get; set; } = "";
    public string? NewPasswordProtected { get; set; }

    // ---- Audit / ownership -----------------------------------------------------------------
    public int FiscalAppUserId { get; set; }
    public string FiscalAppUserName { get; set; } = "";

    // ---- Operational reference data --------------------------------------------------------
    public int BaseCurrencyId { get; set; }
    public string BaseCurrencyName { get; set; } = "";
    public int CountryId { get; set; }
    public string CountryName { get; set; } = "";
    public int CityId { get; set; }
    public string CityName { get; set; } = "";

    // ---- Last runs -------------------------------------------------------------------------
    public DateTime? LastTestRunUtc { get; set; }
    public bool LastTestRunOk { get; set; }
    public DateTime? LastRealRunUtc { get; set; }

    // ---- Plain-text accessors (not serialised) ---------------------------------------------

    [JsonIgnore]
    public string? OldPassword
    {
        // A blob saved by another account yields "" rather than throwing, so a shared profile
        // loads with an empty password.
        get => Unprotect(OldPasswordProtected);
        // Setting null or "" stores null, so an empty password and no password look the same.
        set => OldPasswordProtected = Protect(value);
    }

    [JsonIgnore]
    public string? NewPassword
    {
        get => Unprotect(NewPasswordProtected);
        set => NewPasswordProtected = Protect(value);
    }

    [JsonIgnore]
    public bool IsOldDbSet => OldServer != "" && OldDatabase != "" && SourceCompanyId > 0;

    [JsonIgnore]
    public bool IsNewDbSet => NewServer != "" && NewDatabase != "" && NewUser != "";

    [JsonIgnore]
    public bool AreDefaultsSet =>
        FiscalAppUserId > 0 && BaseCurrencyId > 0 && CountryId > 0;

    /// <summary>Connection string for the old system database. <c>database</c> overrides the
    /// profile's database when given.</summary>
    public string BuildOldConnectionString(string? database = null) => new SqlConnectionStringBuilder
    {
        DataSource = OldServer,
        InitialCatalog = database ?? OldDatabase,
        TrustServerCertificate = true,
        ConnectTimeout = 15,
        CommandTimeout = 600,
        ApplicationName = "FiscalMigrationTool"
    }
    .Wrap(b => { if (OldWindowsAuth) b.IntegratedSecurity = true; else { b.UserID = OldUser; b.Password = OldPassword; } })
    .ConnectionString;

    /// <summary>Connection string for the new FiscalApp MariaDB database.</summary>
    public string BuildNewConnectionString() => new MySqlConnectionStringBuilder
    {
        Server = NewServer,
        Port = NewPort,
        Database = NewDatabase,
        UserID = NewUser,
        Password = NewPassword,
        ConnectionTimeout = 15,
        DefaultCommandTimeout = 600,
        AllowUserVariables = true
    }.ConnectionString;

    /// <summary>Projects the profile onto the options object a migration run consumes.</summary>
    public MigrationOptions ToOptions(bool dryRun, IEnumerable<string> stages, string logFilePath) => new()
    {
        CustomerName = CustomerName,
        SourceCompanyId = SourceCompanyId,
        OldAppConnectionString = BuildOldConnectionString(),
        NewAppConnectionString = BuildNewConnectionString(),
        FiscalAppUserId = FiscalAppUserId,
        BaseCurrencyId = BaseCurrencyId,
        CountryId = CountryId,
        CityId = CityId,
        DryRun = dryRun,
        LogFilePath = logFilePath,
        StagesToRun = stages.ToList()
    };

    // ---- Persistence -----------------------------------------------------------------------

    /// <summary>Folder holding one JSON file per customer profile. Kept beside the binary.</summary>
    public static string Folder => Path.Combine(AppContext.BaseDirectory, "profiles");

    /// <summary>
    /// The path follows CustomerName. After a rename, Save writes a new file and the old one stays
    /// on disk.
    /// </summary>
    [JsonIgnore]
    public string FilePath => Path.Combine(Folder, SafeFileName(CustomerName) + ".json");

    public static string SafeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Spaces and invalid file-name characters become '_' after trimming, so " Acme Ltd/2 "
        // gives "Acme_Ltd_2". "Acme Ltd" and "Acme_Ltd" therefore share one file.
        return new string(name.Trim().Select(c => invalid.Contains(c) || c == ' ' ? '_' : c).ToArray());
    }

    /// <summary>All saved profiles, sorted by customer name. Files that are not readable as JSON
    /// are skipped rather than failing the whole list.</summary>
    public static List<MigrationProfile> LoadAll()
    {
        // A missing folder means no profiles, not an error. Only Save creates the folder.
        if (!Directory.Exists(Folder)) return new List<MigrationProfile>();

        var profiles = new List<MigrationProfile>();
        foreach (var file in Directory.GetFiles(Folder, "*.json"))
        {
            // Only JsonException is caught. An I/O error on any file still fails the whole list.
            try
            {
                var profile = JsonSerializer.Deserialize<MigrationProfile>(File.ReadAllText(file));
                // Profiles without a customer name are dropped, since their file name would be
                // just ".json".
                if (profile != null && profile.CustomerName != "") profiles.Add(profile);
            }
            catch (JsonException) { /* skip malformed files */ }
        }
        // Ordinal comparison, ignoring case.
        return profiles.OrderBy(p => p.CustomerName, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public void Save()
    {
        Directory.CreateDirectory(Folder);
        // Overwrites any profile already saved under the same file name.
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, JsonOptions));
    }

    public void Delete()
    {
        if (File.Exists(FilePath)) File.Delete(FilePath);
    }

    // ---- DPAPI helpers ---------------------------------------------------------------------

    private static string? Protect(string? value)
    {
        // Null and empty both store null.
        if (string.IsNullOrEmpty(value)) return null;
        return Convert.ToBase64String(
            ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Entropy, DataProtectionScope.CurrentUser));
    }

    private static string? Unprotect(string? value)
    {
        // Returns "" rather than null, so callers never see null from the password accessors.
        if (string.IsNullOrEmpty(value)) return "";
        try
        {
            // CurrentUser scope ties the blob to the Windows account that saved it. ProtectedData
            // is Windows-only.
            var bytes = ProtectedData.Unprotect(Convert.FromBase64String(value), Entropy,
                DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            // Saved by another Windows account, or on another machine — treat as not stored.
            return "";
        }
    }
}

// Small local helper so the builder can be configured in an expression.
internal static class SqlBuilderExtensions
{
    /// <summary>
    /// Returns the same builder so an expression-bodied member can chain straight to
    /// ConnectionString.
    /// </summary>
    public static SqlConnectionStringBuilder Wrap(this SqlConnectionStringBuilder builder,
        Action<SqlConnectionStringBuilder> configure)
    {
        configure(builder);
        return builder;
    }
}
