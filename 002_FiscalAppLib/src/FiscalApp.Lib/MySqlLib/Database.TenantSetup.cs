using Dapper;
using FiscalApp.Models;
using FiscalApp.Models.CompanyModels;
using FiscalApp.Models.CustomerModels;
using FiscalApp.Models.EmailModels;
using FiscalApp.Models.NonDBModels;
using MimeKit;
using MySqlConnector;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;


namespace FiscalApp.Lib.MySqlLib
{
    public partial class Database : MySqlDb
    {
        /// <summary>
        /// Never throws: any failure, even one after the connection opened, comes back as Connected
        /// = false with the exception text in Message.
        /// </summary>
        protected async Task<DatabaseCheckResult> CheckTenantDatabaseAsync(string connectionString, string secretCode)
        {
            DatabaseCheckResult result = new DatabaseCheckResult();

            try
            {
                using IDbConnection cn = DapperConnection(connectionString);
                // Opened once so every query below runs in one session, instead of Dapper opening
                // and closing the connection for each call.
                if (cn.State != ConnectionState.Open) cn.Open();

                result.Connected = true;
                result.ServerVersion = await cn.ExecuteScalarAsync<string>("SELECT VERSION();");
                // DATABASE() is the schema named in the connection string, so tables in other
                // schemas on the same server are never counted.
                result.TableCount = await cn.ExecuteScalarAsync<int>(@"SELECT COUNT(*) FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE();");

                // TblTenantCompany is the marker. A schema without it is treated as holding no
                // company, whatever other tables it has.
                result.HasFiscalTables = (await cn.ExecuteScalarAsync<int>(
                    @"SELECT COUNT(*) FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'TblTenantCompany';")) > 0;

                if (result.HasFiscalTables)
                {
                    (string Name, string SecretCode) owner = await cn.QueryFirstOrDefaultAsync<(string, string)>(
                        "SELECT `Name`, `SecretCode` FROM `TblTenantCompany` LIMIT 1;");
                    // An empty TblTenantCompany gives the default tuple, so Name stays null and
                    // the database reads as having no company yet.
                    result.OwnerCompanyName = owner.Name;
                    // A row with a name but a different secret code makes the database count as
                    // another company's.
                    result.BelongsToThisCompany = owner.Name != null && owner.SecretCode == secretCode;
                }

                // The owner is tested first, so a database with a company row never gets the
                // "empty" message, even with no other tables.
                result.Message = result.OwnerCompanyName != null
                    ? (result.BelongsToThisCompany ? "Connected. This is the company's own database (it will be updated, not replaced)."
                                                   : $"This database already holds another company ({result.OwnerCompanyName}). Use an empty database.")
                    : (result.TableCount == 0 ? "Connected. The database is empty and ready."
                                              : $"Connected. The database has {result.TableCount} tables but no company yet.");
            }
            catch (Exception ex)
            {
                result.Connected = false;
                result.Message = "Could not connect: " + ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Returns null when everything succeeded, or the trigger error as a warning; every earlier
        /// failure throws. A database already holding this company is upgraded in place, and one
        /// holding another company is refused.
        /// </summary>
        protected async Task<string> PrepareTenantDatabaseAsync(Company company)
        {
            if (string.IsNullOrWhiteSpace(company.DbConnectionString))
                throw new Exception("Enter the company's database first.");

            DatabaseCheckResult check = await CheckTenantDatabaseAsync(company.DbConnectionString, company.SecretCode);
            if (!check.Connected) throw new Exception(check.Message);
            // A null owner means there is no company row, which is allowed: the tables are created
            // or completed below.
            if (check.OwnerCompanyName != null && !check.BelongsToThisCompany)
                throw new Exception(check.Message);

            using IDbConnection cn = DapperConnection(company.DbConnectionString);

            // Order matters: first the tables, then the column and index upgrades, then the
            // default data, so that data is written against the upgraded schema.
            await CreateTenantTables(cn);
            await OptimizeTenantTables(cn);
            await CreateTenantDefaultData(cn, company, null, null, completeFirstSetup: true);

            // A trigger failure does not undo the work above. The prepared database stays, and the
            // caller gets the message.
            try { await CreateCostAdjustmentTriggersAsync(cn); return null; }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Expects a database already prepared by PrepareTenantDatabaseAsync; the owner check is
        /// not repeated here.
        /// </summary>
        protected async Task FinishTenantSetupAsync(Company company, TenantSetupOptions setup, ChartTemplateContent chart)
        {
            if (string.IsNullOrWhiteSpace(company.DbConnectionString))
                throw new Exception("The company has no database yet.");

            using IDbConnection cn = DapperConnection(company.DbConnectionString);
            await CreateTenantDefaultData(cn, company, setup, chart, completeFirstSetup: false);
        }

        /// <summary>
        /// Every write uses the caller's transaction, so a throw partway leaves nothing of this
        /// step behind once the caller rolls back.
        /// </summary>
        private static async Task ApplySetupProfileAsync(IDbConnection cn, IDbTransaction transaction, TenantSetupOptions setup)
        {
            // Both ids are checked before anything is written, so a bad choice fails with nothing
            // activated.
            if (await cn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM `TblCountries` WHERE `Id` = @Id;", new { Id = setup.CountryId }, transaction) == 0)
                throw new Exception("Choose the company's country.");

            if (await cn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM `TblCurrency` WHERE `Id` = @Id;", new { Id = setup.BaseCurrencyId }, transaction) == 0)
                throw new Exception("Choose the company's base currency.");

            // Turning on what the country needs. Nothing is taken away.
            await cn.ExecuteAsync("UPDATE `TblCountries` SET `IsActive` = 1 WHERE `Id` = @Id;", new { Id = setup.CountryId }, transaction);
            await cn.ExecuteAsync("UPDATE `TblCurrency` SET `IsActive` = 1 WHERE `Id` = @Id;", new { Id = setup.BaseCurrencyId }, transaction);

            // The base currency. The owner keeps their exchange rate if it is already set.
            int? existing = await cn.ExecuteScalarAsync<int?>(
                "SELECT `CurrencyId` FROM `TblTenantCurrency` WHERE `IsBaseCurrency` = 1 LIMIT 1;", null, transaction);

            // On the first run the base currency goes in at rate 1. A rerun with the same currency
            // changes nothing and keeps the stored rate.
            if (existing == null)
            {
                await cn.ExecuteAsync(
                    "INSERT INTO `TblTenantCurrency` (`CurrencyId`, `ExchangeRate`, `IsBaseCurrency`) VALUES (@Id, 1, 1);",
                    new { Id = setup.BaseCurrencyId }, transaction);
            }
            else if (existing != setup.BaseCurrencyId)
            {
                // Replacing the base currency would rewrite every stored amount; it does not belong here.
                throw new Exception("The company already has a different base currency, and it can't be changed.");
            }

            // A null logo leaves the stored logo in place through the COALESCE below, so sending
            // no logo never erases one.
            byte[] logo = null;
            if (!string.IsNullOrWhiteSpace(setup.LogoBase64))
            {
                try { logo = Convert.FromBase64String(setup.LogoBase64); }
                catch (FormatException) { throw new Exception("The logo file could not be read."); }
                // The limit is on decoded bytes. 1 MB is 1,048,576 bytes, which is about 1,398,104
                // characters of base64.
                if (logo.Length > 1024 * 1024) throw new Exception("The logo must be 1 MB or smaller.");
            }

            // There is no WHERE: LIMIT 1 updates the one company row the table holds.
            await cn.ExecuteAsync(@"
UPDATE `TblTenantCompany` SET
    `CountryId` = @CountryId, `BaseCurrencyId` = @BaseCurrencyId, `RegionId` = @RegionId, `CityId` = @CityId,
    `BuildingNo` = @BuildingNo, `StreetName` = @StreetName, `District` = @District, `PostalCode` = @PostalCode,
    `AdditionalNo` = @AdditionalNo, `LogoImage` = COALESCE(@Logo, `LogoImage`)
LIMIT 1;",
                new
                {
                    CountryId = setup.CountryId,
                    BaseCurrencyId = setup.BaseCurrencyId,
                    RegionId = setup.RegionId,
                    CityId = setup.CityId,
                    BuildingNo = setup.BuildingNo,
                    StreetName = setup.StreetName,
                    District = setup.District,
                    PostalCode = setup.PostalCode,
                    AdditionalNo = setup.AdditionalNo,
                    Logo = logo
                }, transaction);
        }

        /// <summary>
        /// The wizard's choices in one place, checked before anything is written.
        /// A prefix shared by two numbering series is refused, because two series sharing
        /// a prefix would hand out the same number twice.
        /// </summary>
        internal static List<string> ValidateSetupSettings(TenantSetupOptions setup, string countryCode, string vatNumber)
        {
            // Collects every problem instead of stopping at the first. An empty list means the
            // settings can be written.
            List<string> problems = new List<string>();
            SetupPreferences p = setup.Preferences;

            foreach ((string label, int value) in new[] { ("Amount", p.AmountDecimalPlaces), ("Quantity", p.QtyDecimalPlaces), ("Rate", p.RateDecimalPlaces) })
                if (value < 0 || value > 6)
                    problems.Add($"{label} decimal places must be between 0 and 6.");

            if (p.CostingMethod != 1 && p.CostingMethod != 2)
                problems.Add("Choose a costing method.");

            HashSet<int> numbered = NumberedDocumentTypes.All.Select(t => t.Id).ToHashSet();
            // An unknown document type skips its own checks but still takes part in the
            // shared-prefix check below.
            foreach (SetupNumbering n in setup.Numbering)
            {
                string name = NumberedDocumentTypes.NameOf(n.VchTypeId);
                if (!numbered.Contains(n.VchTypeId))
                {
                    problems.Add($"Document type {n.VchTypeId} can't be numbered here.");
                    continue;
                }

                // A missing prefix counts as empty and passes every check. Length is counted after
                // trimming, so "$YYYY" uses 5 of the 10 characters.
                string prefix = n.Prefix?.Trim() ?? "";
                if (prefix.Length > 10) problems.Add(name + ": the prefix can be at most 10 characters.");
                if (prefix.Any(c => !(char.IsLetterOrDigit(c) || c is '-' or '_' or '/' or '$')))
                    problems.Add(name + ": the prefix can only have letters, digits, - _ / and $YY or $YYYY for the year.");
                if (n.Digits < 1 || n.Digits > 10)
                    problems.Add(name + ": the number needs 1 to 10 digits.");
            }

            // Two series handing out the same number from different sequences is the bug this stops.
            foreach (IGrouping<string, SetupNumbering> clash in setup.Numbering
                         .Where(n => !string.IsNullOrWhiteSpace(n.Prefix))
                         .GroupBy(n => n.Prefix.Trim(), StringComparer.OrdinalIgnoreCase)
                         .Where(g => g.Count() > 1))
                problems.Add($"{string.Join(" and ", clash.Select(n => NumberedDocumentTypes.NameOf(n.VchTypeId)))} can't share the prefix {clash.Key}.");

            SetupEInvoice e = setup.EInvoice;
            // The else-if skips the VAT and country checks when the regime is out of range, so
            // that case gets only one message.
            if (e.Regime < 0 || e.Regime > 3)
                problems.Add("Choose an e-invoicing option.");

            else if (e.Regime != (int)EInvoiceRegime.Off)
            {
                if (string.IsNullOrWhiteSpace(vatNumber))
                    problems.Add("E-invoicing needs the company's VAT number. Add it to the company details first.");

                // Country codes are compared exactly, so only upper-case "SA" and "AE" pass.
                if ((e.Regime == (int)EInvoiceRegime.ZatcaPhase1 || e.Regime == (int)EInvoiceRegime.ZatcaPhase2) && countryCode != "SA")
                    problems.Add("ZATCA e-invoicing is only for companies in Saudi Arabia.");

                if (e.Regime == (int)EInvoiceRegime.PeppolPint && countryCode != "AE")
                    problems.Add("Peppol e-invoicing is only for companies in the United Arab Emirates.");

                // Only Phase 2 needs a gateway URL; the other regimes store none.
                if (e.Regime == (int)EInvoiceRegime.ZatcaPhase2 && string.IsNullOrWhiteSpace(e.GatewayUrl))
                    problems.Add("Enter the ZATCA gateway URL for Phase 2.");
            }

            foreach (string key in setup.RoleTemplates.Where(k => RoleTemplates.Find(k) == null))
                problems.Add($"Unknown role \"{key}\".");

            return problems;
        }

        /// <summary>
        /// The wizard's settings, written together. The preferences row already exists (the create
        /// script seeds it), so these are updates, never inserts.
        /// </summary>
        private static async Task ApplySetupSettingsAsync(IDbConnection cn, IDbTransaction transaction, TenantSetupOptions setup)
        {
            // Expects ValidateSetupSettings to have passed, because values are written here as
            // given.
            SetupPreferences p = setup.Preferences;

            // Saving the costing method always clears CostingMethodFrom. For any regime but Phase
            // 2 the gateway URL is set to NULL, while the API key keeps its stored value through
            // COALESCE.
            await cn.ExecuteAsync(@"
UPDATE `TblPreference` SET
    `AmountDecimalPlaces` = @AmountDecimalPlaces, `QtyDecimalPlaces` = @QtyDecimalPlaces, `RateDecimalPlaces` = @RateDecimalPlaces,
    `CostingMethod` = @CostingMethod, `CostingMethodFrom` = NULL,
    `AllowNegativeStock` = @AllowNegativeStock, `AllowSaleIfNoStock` = @AllowSaleIfNoStock, `AllowBackdatedEntry` = @AllowBackdatedEntry,
    `EnableMultiCurrency` = @EnableMultiCurrency, `EnableRoundOff` = @EnableRoundOff, `EnableArabicLanguage` = @EnableArabicLanguage,
    `EInvoiceRegime` = @Regime, `EInvoiceGatewayUrl` = @GatewayUrl,
    `EInvoiceGatewayApiKeyEncrypted` = COALESCE(@ApiKey, `EInvoiceGatewayApiKeyEncrypted`)
WHERE `Id` = 1;",
                new
                {
                    p.AmountDecimalPlaces, p.QtyDecimalPlaces, p.RateDecimalPlaces,
                    p.CostingMethod,
                    p.AllowNegativeStock, p.AllowSaleIfNoStock, p.AllowBackdatedEntry,
                    p.EnableMultiCurrency, p.EnableRoundOff, p.EnableArabicLanguage,
                    Regime = setup.EInvoice.Regime,
                    GatewayUrl = setup.EInvoice.Regime == (int)EInvoiceRegime.ZatcaPhase2 ? setup.EInvoice.GatewayUrl?.Trim() : null,
                    ApiKey = setup.EInvoice.Regime == (int)EInvoiceRegime.ZatcaPhase2 ? setup.EInvoice.GatewayApiKeyEncrypted : null
                },
                transaction);

            // Rows are matched by id. An id with no row updates nothing and raises no error.
            foreach (SetupNumbering n in setup.Numbering)
                await cn.ExecuteAsync(
                    "UPDATE `TblVoucherType` SET `PrefixString` = @Prefix, `SufixLength` = @Digits WHERE `Id` = @Id;",
                    new { Prefix = string.IsNullOrWhiteSpace(n.Prefix) ? null : n.Prefix.Trim(), Digits = n.Digits, Id = n.VchTypeId },
                    transaction);

            // Distinct drops repeated keys, and OfType drops the nulls Find returns for unknown
            // keys. A role whose name already exists is left untouched, rights included.
            foreach (RoleTemplate template in setup.RoleTemplates.Distinct().Select(RoleTemplates.Find).OfType<RoleTemplate>())
            {
                bool exists = await cn.ExecuteScalarAsync<int>(
                    "SELECT COUNT(*) FROM `TblRole` WHERE `RoleName` = @Name;", new { Name = template.Name }, transaction) > 0;
                if (exists) continue;

                int roleId = await cn.ExecuteScalarAsync<int>(@"
INSERT INTO `TblRole` (`RoleName`, `Description`, `CreatedAt`) VALUES (@Name, @Description, UTC_TIMESTAMP());
SELECT LAST_INSERT_ID();",
                    new { Name = template.Name, Description = template.Description }, transaction);

                // View and Print are always granted. Entry adds Create and one-day Modify. Full
                // adds Modify and Delete, and adds Cancel only where the activity can be
                // cancelled.
                foreach (var (activity, right) in template.Rights)
                    await cn.ExecuteAsync(@"
INSERT INTO `TblRoleRight` (`RoleId`, `Activity`, `ViewRight`, `CreateRight`, `ModifyOneDayRight`, `ModifyRight`, `CancelRight`, `DeleteRight`, `PrintRight`)
VALUES (@RoleId, @Activity, 1, @Entry, @Entry, @Full, @Cancel, @Full, 1);",
                        new
                        {
                            RoleId = roleId,
                            Activity = (int)activity,
                            Entry = right >= RoleRightLevel.Entry,
                            Full = right == RoleRightLevel.Full,
                            Cancel = right == RoleRightLevel.Full && ActivityRegistry.IsCancellable(activity)
                        }, transaction);
            }
        }

        /// <summary>
        /// The print and email templates chosen in the wizard, each the default of its document type.
        /// The wizard only offers types without a template, and a type that has one by now keeps it.
        /// </summary>
        private static async Task ApplySetupTemplatesAsync(IDbConnection cn, IDbTransaction transaction, TenantSetupOptions setup)
        {
            // Templates are credited to the lowest-numbered master user, or to id 1 when there is
            // none.
            int userId = await cn.ExecuteScalarAsync<int?>(
                "SELECT MIN(`Id`) FROM `TblAppUser` WHERE `IsMaster` = 1;", transaction: transaction) ?? 1;

            // NOT EXISTS keeps any template a type already has, so a rerun never adds a second
            // default. Blank HTML is skipped. Any page size but A5 or Letter becomes A4, and any
            // orientation but Landscape becomes Portrait.
            foreach (var t in setup.PrintTemplates.Where(t => !string.IsNullOrWhiteSpace(t.Html)))
                await cn.ExecuteAsync(@"
INSERT INTO `TblVoucherTemplate` (`VchTypeId`, `Name`, `IsDefault`, `HtmlContent`, `PageSize`, `Orientation`, `UserIdAdd`)
SELECT @VchTypeId, @Name, 1, @Html, @PageSize, @Orientation, @UserId
WHERE NOT EXISTS (SELECT 1 FROM `TblVoucherTemplate` WHERE `VchTypeId` = @VchTypeId);",
                    new
                    {
                        t.VchTypeId,
                        Name = t.Name.Trim(),
                        t.Html,
                        PageSize = t.PageSize is "A5" or "Letter" ? t.PageSize : "A4",
                        Orientation = t.Orientation == "Landscape" ? "Landscape" : "Portrait",
                        UserId = userId
                    }, transaction);

            // Uses the same guard as the print templates; a null subject is stored as an empty
            // string.
            foreach (var t in setup.EmailTemplates.Where(t => !string.IsNullOrWhiteSpace(t.Html)))
                await cn.ExecuteAsync(@"
INSERT INTO `TblEmailTemplate` (`VchTypeId`, `Name`, `Subject`, `BodyHtml`, `IsDefault`, `IsActive`, `UserIdAdd`)
SELECT @VchTypeId, @Name, @Subject, @Html, 1, 1, @UserId
WHERE NOT EXISTS (SELECT 1 FROM `TblEmailTemplate` WHERE `VchTypeId` = @VchTypeId);",
                    new { t.VchTypeId, Name = t.Name.Trim(), Subject = t.Subject?.Trim() ?? string.Empty, t.Html, UserId = userId }, transaction);
        }

        /// <summary>
        /// Exports the active accounts keyed by account number rather than id, so the chart can be
        /// loaded into a database whose ids differ.
        /// </summary>
        protected async Task<ChartTemplateContent> ReadTenantChartAsync(string connectionString)
        {
            using IDbConnection cn = DapperConnection(connectionString);

            var rows = (await cn.QueryAsync<(int Id, int ParentId, string Number, string Name, string Arabic, string Description, int Type, bool IsGroup, bool Locked)>(
                "SELECT `Id`, `ParentId`, `AccNumber`, `AccName`, `RegionalName`, `Description`, `AccTypeId`, `IsGroup`, `IsLocked` FROM `TblAccount` WHERE `IsActive` = 1;"))
                .ToList();

            if (rows.Count == 0)
                throw new Exception("The company has no chart of accounts yet.");

            // The library joins accounts on their numbers, so a number is required to save it.
            List<string> unnumbered = rows.Where(r => string.IsNullOrWhiteSpace(r.Number)).Select(r => r.Name).Take(5).ToList();
            // The message names up to five of the unnumbered accounts.
            if (unnumbered.Count > 0)
                throw new Exception("Every account needs a number before the chart can be saved to the library, e.g. " + string.Join(", ", unnumbered) + ".");

            // Numbers are trimmed once here and reused both for each account and for its
            // children's Group.
            var numberOf = rows.ToDictionary(r => r.Id, r => r.Number.Trim());

            ChartTemplateContent chart = new ChartTemplateContent
            {
                Accounts = rows.Select(r => new ChartTemplateAccount
                {
                    No = numberOf[r.Id],
                    Group = r.ParentId > 0 && numberOf.TryGetValue(r.ParentId, out string p) ? p : null,
                    IsGroup = r.IsGroup,
                    Type = r.Type,
                    Name = r.Name,
                    Arabic = r.Arabic,
                    Locked = r.Locked,
                    Description = string.IsNullOrWhiteSpace(r.Description) ? null : r.Description
                }).ToList()
            };

            // Preference account links are turned from ids into numbers. A column that is null,
            // absent, or points to an account not exported is left out of the chart.
            IDictionary<string, dynamic> preferences = await cn.QueryFirstOrDefaultAsync("SELECT * FROM `TblPreference` WHERE `Id` = 1;");
            foreach (string column in PreferenceAccountColumns)
                if (preferences != null && preferences.TryGetValue(column, out object value) && value != null && numberOf.TryGetValue(Convert.ToInt32(value), out string number))
                    chart.Preferences[column] = number;

            return chart;
        }
    }
}
