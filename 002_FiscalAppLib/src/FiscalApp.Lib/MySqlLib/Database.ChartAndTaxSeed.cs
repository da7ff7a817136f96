/*
 * Builds a new company's starting data inside a shared connection and transaction: it inserts a
 * chart of accounts, writes the chart's preference mappings, creates country-based VAT tax
 * templates and installs stock-ledger triggers. SeedChartOfAccountsAsync must run before
 * SeedDefaultTaxesAsync, because the tax templates look up VAT accounts by number in the rows the
 * chart inserts. ResolveVatCountryAsync picks the country that chooses the VAT rate, trying stored
 * codes and ids before VAT-number prefixes. The trigger method runs outside the transaction and
 * turns any failure into one explanatory exception.
 */
using BCrypt.Net;
using Dapper;
using FiscalApp.Models;
using FiscalApp.Models.AdminModels;
using FiscalApp.Models.CompanyModels;
using MySqlConnector;
using Entities = FiscalApp.Models.AdminModels.Entities;

namespace FiscalApp.Lib.MySqlLib
{
    public partial class Database : MySqlDb
    {
        /// <summary>Seeds the selected chart of accounts, parents before children, and writes its default
        /// ledger mappings into the preferences - all inside the given transaction.</summary>
        private async Task SeedChartOfAccountsAsync(
            System.Data.IDbConnection cn,
            System.Data.IDbTransaction transaction,
            ChartTemplateContent chart)
        {
            // Any validation message stops the seed before a row is written, so a bad chart leaves
            // nothing half-inserted.
            var problems = ValidateChart(chart);
            if (problems.Count > 0)
                throw new Exception("The chart of accounts can't be used: " + string.Join(" ", problems));

            // Type names are read once so each account's FullPathName can append its type, for
            // example "Cash [Asset]"; an unknown type id gives "Cash []".
            var typeNames = (await cn.QueryAsync<(int Id, string TypeName)>(
                "SELECT `Id`, `TypeName` FROM `TblAccountTypes`;", transaction: transaction
            )).ToDictionary(t => t.Id, t => t.TypeName);

            // MIN returns NULL when no master user exists, so rows are then credited to user id 1.
            int userId = await cn.ExecuteScalarAsync<int?>(
                "SELECT MIN(`Id`) FROM `TblAppUser` WHERE `IsMaster` = 1;", transaction: transaction) ?? 1;

            // ToDictionary throws on duplicate account numbers, so each No must be unique.
            var byNo = chart.Accounts.ToDictionary(a => a.No);
            // Depth counts up through Group links: "1000" with no group is level 1, and "1100" in
            // group "1000" is level 2. A Group number missing from the chart adds nothing, so that
            // account counts as level 1.
            int Level(ChartTemplateAccount a) => 1 + (a.Group is { } g && byNo.TryGetValue(g, out var p) ? Level(p) : 0);

            var ids = new Dictionary<string, int>();
            // Sorting by depth inserts every parent before its children, so ids[acc.Group] already
            // holds the parent's new id. Ordinal order by number inside a level keeps the insert
            // order repeatable.
            foreach (var acc in chart.Accounts.OrderBy(Level).ThenBy(a => a.No, StringComparer.Ordinal))
            {
                // The INSERT and LAST_INSERT_ID run as one command, so the id returned belongs to
                // this row. Top-level accounts store ParentId 0.
                int newId = await cn.ExecuteScalarAsync<int>(@"
INSERT INTO `TblAccount`
(`ParentId`, `AccTypeId`, `AccNumber`, `AccName`, `RegionalName`, `Description`, `Note`, `FullPathName`, `IsGroup`, `AccountLevel`, `IsActive`, `UserIdCreated`, `IsLocked`)
VALUES (@ParentId, @AccTypeId, @AccNumber, @AccName, @RegionalName, @Description, '', @FullPathName, @IsGroup, @AccountLevel, 1, @UserId, @IsLocked);
SELECT LAST_INSERT_ID();",
                    new
                    {
                        ParentId = acc.Group is null ? 0 : ids[acc.Group],
                        AccTypeId = acc.Type,
                        AccNumber = acc.No,
                        AccName = acc.Name,
                        RegionalName = acc.Arabic,
                        Description = acc.Description ?? "",
                        FullPathName = acc.Name + " [" + typeNames.GetValueOrDefault(acc.Type) + "]",
                        acc.IsGroup,
                        AccountLevel = Level(acc),
                        UserId = userId,
                        IsLocked = acc.Locked
                    }, transaction);
                // Chart numbers are mapped to database ids so that children and preferences can
                // refer to them.
                ids[acc.No] = newId;
            }

            // Preference keys become column names in SQL text, so each key must be letters, digits
            // or underscores only.
            if (chart.Preferences.Any(p => !System.Text.RegularExpressions.Regex.IsMatch(p.Key ?? "", "^[A-Za-z0-9_]+$")))
                throw new Exception("The chart of accounts can't be used: invalid preference column name.");
            // Keys "SalesAcc" and "CashAcc" give "`SalesAcc` = @p_SalesAcc,\n    `CashAcc` =
            // @p_CashAcc".
            var setClauses = string.Join(",\n    ", chart.Preferences.Select(p => $"`{p.Key}` = @p_{p.Key}"));
            var prefParams = new DynamicParameters();
            // Each preference value is an account number and is stored as that account's new id. A
            // number not inserted above throws KeyNotFoundException.
            foreach (var p in chart.Preferences) prefParams.Add("p_" + p.Key, ids[p.Value]);
            // With no preferences, the SET list would be empty and the UPDATE invalid, so it is
            // skipped. Only preference row 1 is changed.
            if (chart.Preferences.Count > 0)
                await cn.ExecuteAsync(
                    "UPDATE `TblPreference` SET\n    " + setClauses + "\nWHERE `Id` = 1;",
                    prefParams, transaction, commandTimeout: 180);
        }

        /// <summary>A tenant's VAT hardcode country: the company's registered code, else the company's country id,
        /// else the Company Registration's country id, else - for older databases that predate the persisted code -
        /// inferred from the VAT number's prefix. Null when genuinely unknown.</summary>
        private static async Task<string?> ResolveVatCountryAsync(
            System.Data.IDbConnection cn, System.Data.IDbTransaction? transaction, Company company)
        {
            // The company's own code or country id is tried first, so the tenant-company row is
            // read only when both give nothing.
            var fromCompany = CountryFromCode(company.CountryCode, company.CountryId);
            if (fromCompany != null) return fromCompany;
            // When there is no row, Dapper returns a default tuple, so both fields are null and
            // the next fallbacks decide.
            var reg = await cn.QueryFirstOrDefaultAsync<(int? CountryId, string? CompanyVatRegNumber)>(
                "SELECT `CountryId`, `CompanyVatRegNumber` FROM `TblTenantCompany` LIMIT 1;", transaction: transaction);
            // The registration's country id comes before either VAT-number prefix. The company's
            // VAT number is tried before the registration's.
            return CountryFromCode(null, reg.CountryId)
                ?? CountryFromVatNumber(company.CompanyVatRegNumber)
                ?? CountryFromVatNumber(reg.CompanyVatRegNumber);
        }

        /// <summary>Pre-seeds the company's tax templates from the country it registers in - the common marketplace-app
        /// practice, and the hardcode of its VAT ledgers: standard rate, inclusive rate, zero-rated, exempt and
        /// out-of-scope, with the output/input VAT accounts as the payable/receivable ledgers. The user
        /// can rename, edit or delete any of them. Skipped when templates already exist or the country is unknown
        /// to us. Returns whether templates were created.</summary>
        private async Task<bool> SeedDefaultTaxesAsync(
            System.Data.IDbConnection cn,
            System.Data.IDbTransaction? transaction,
            Company company)
        {
            // Any existing template, even one the user made, stops the seeding, so running it
            // again never adds duplicates.
            if (await cn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM `TblTaxTemplate`;",
                    transaction: transaction) > 0)
                return false;

            string? country = await ResolveVatCountryAsync(cn, transaction, company);
            // Only countries with an entry in StandardVatRates get templates.
            if (country == null || !StandardVatRates.TryGetValue(country, out decimal rate))
                return false;

            Task<int?> AccId(string no) => cn.ExecuteScalarAsync<int?>(
                "SELECT `Id` FROM `TblAccount` WHERE `AccNumber` = @No AND `IsGroup` = 0 LIMIT 1;",
                new { No = no }, transaction);

            // The output/input VAT accounts: 230001/230002, falling back to the legacy 1130007 account.
            int? legacyOutput = await AccId("1130007");
            // Each number falls back on its own, so output and input can both end up with the
            // 1130007 id, or with null when none exist.
            int? outputAcc = await AccId("230001") ?? legacyOutput;
            int? inputAcc = await AccId("230002") ?? legacyOutput;
            // "SA" is labelled ZATCA, and every other country with a rate is labelled FTA.
            string scheme = country == "SA" ? "ZATCA" : "FTA";
            // Trailing zeros are dropped in invariant culture: 15.00 gives "15" and 5.5 gives
            // "5.5".
            string r = rate.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            var templates = new[]
            {
                ($"VAT {r}%", $"Standard rated: VAT {r}% added to the price ({scheme})", TaxType.Exclusive, rate),
                ($"VAT {r}% Inclusive", $"Standard rated: price already includes VAT {r}% ({scheme})", TaxType.Inclusive, rate),
                ("VAT 0% Zero Rated", "Zero rated supplies, e.g. exports and international transport (reported, no VAT)",
                    TaxType.Exclusive, 0m),
                ("VAT Exempt", "Exempt supplies, e.g. certain financial services and residential rent",
                    TaxType.None, 0m),
                ("Out of Scope", "Not subject to VAT, e.g. supplies outside the country or non-business transactions",
                    TaxType.None, 0m)
            };
            // All five templates share the same receivable (input) and payable (output) accounts,
            // including the exempt and out-of-scope ones.
            foreach (var (name, desc, type, taxRate) in templates)
                await cn.ExecuteAsync(@"
INSERT INTO `TblTaxTemplate` (`Name`, `Description`, `Type`, `Rate`, `RecevableAccId`, `PayableAccId`, `IsGroup`)
VALUES (@Name, @Description, @Type, @Rate, @InputAcc, @OutputAcc, 0);",
                    new { Name = name, Description = desc, Type = (int)type, Rate = taxRate, InputAcc = inputAcc, OutputAcc = outputAcc },
                    transaction);
            return true;
        }

        /// <summary>Creates the row triggers that queue cost adjustments for ledger inserts, deletes and
        /// cost-relevant updates. The CONNECTION_ID() guard skips queueing while a connection is flushing its
        /// own queued work. When the database doesn't allow creating triggers, a descriptive error is thrown.</summary>
        private async Task CreateCostAdjustmentTriggersAsync(System.Data.IDbConnection cn)
        {
            // A queue row whose ItemId is the negated connection id marks that connection as
            // flushing. For example, connection 42 inserts ItemId -42, and its own ledger writes
            // are not queued again.
            const string g = "NOT EXISTS (SELECT 1 FROM `TblCostAdjustmentQueue` g WHERE g.`ItemId` = -CONNECTION_ID())";
            // Each statement drops its trigger before creating it, so running this again replaces
            // the triggers. Inserts and deletes queue the item at its date.
            var stmts = new[]
            {
                $@"
DROP TRIGGER IF EXISTS `trg_StockLedger_CostQueue_Ins`;
CREATE TRIGGER `trg_StockLedger_CostQueue_Ins` AFTER INSERT ON `TblStockLedger` FOR EACH ROW
BEGIN
    IF {g} THEN{DirtyTables("NEW.`ItemId`", "NEW.`TranDate`")}
    END IF;
END",
                $@"
DROP TRIGGER IF EXISTS `trg_StockLedger_CostQueue_Del`;
CREATE TRIGGER `trg_StockLedger_CostQueue_Del` AFTER DELETE ON `TblStockLedger` FOR EACH ROW
BEGIN
    IF {g} THEN{DirtyTables("OLD.`ItemId`", "OLD.`TranDate`")}
    END IF;
END",
                $@"
DROP TRIGGER IF EXISTS `trg_StockLedger_CostQueue_Upd`;
CREATE TRIGGER `trg_StockLedger_CostQueue_Upd` AFTER UPDATE ON `TblStockLedger` FOR EACH ROW
BEGIN
    IF NOT (NEW.`ItemId` <=> OLD.`ItemId` AND NEW.`WarehouseId` <=> OLD.`WarehouseId` AND NEW.`Flow` <=> OLD.`Flow`
            AND NEW.`BaseQty` <=> OLD.`BaseQty` AND NEW.`UnitCost` <=> OLD.`UnitCost` AND NEW.`TranDate` <=> OLD.`TranDate`
            AND NEW.`BatchNumber` <=> OLD.`BatchNumber` AND NEW.`StockStatus` <=> OLD.`StockStatus`)
       AND {g} THEN{DirtyTables("NEW.`ItemId`", "LEAST(NEW.`TranDate`, OLD.`TranDate`)")}
        IF NEW.`ItemId` <> OLD.`ItemId` THEN{DirtyTables("OLD.`ItemId`", "OLD.`TranDate`")}
        END IF;
    END IF;
END",
            };
            // These commands take no transaction, so triggers created before a failure stay in
            // place.
            try
            {
                foreach (var stmt in stmts)
                    await cn.ExecuteAsync(stmt, commandTimeout: 180);
            }
            catch (Exception ex)
            {
                // Any failure becomes one message pointing to the manual re-cost and the server
                // setting. The original message is kept, but not the exception object.
                throw new Exception("Everything else was applied, but the database did not allow the cost " +
                    "adjustment triggers to be created, so back-dated changes are not re-costed automatically " +
                    "(use Cost Re-post → Run cost adjustment instead). The host may need to allow triggers " +
                    $"(log_bin_trust_function_creators). Error: {ex.Message}");
            }
        }
    }
}
