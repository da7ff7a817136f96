/*
 * Handles two jobs: company setup and the admin's template library. During setup, regions and
 * cities are looked up by name in the company's own database and inserted only when missing.
 * FinishSetupAsync validates the options, resolves templates, runs the tenant setup, records the
 * country and setup step, adds users and collects warnings, in that order. The library part reads
 * and writes chart, print and email templates in the `TblLib*` tables. Built-in rows there can
 * only be switched on or off, and company content is copied in through the same save paths that
 * admins use.
 */
using System.Text.Json;
using Dapper;
using FiscalApp.Lib.MySqlLib;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Models.CompanyModels;
using FiscalApp.Models.UserModels;

namespace FiscalApp.Lib.Repositories.CompanyRep;

public partial class CompanyRepository : RepoBase, ICompanyRepository
{
    /// <summary>Adds a region to the company's database; returns the existing row when there is one.</summary>
    public async Task<SetupListItem> AddSetupRegionAsync(int companyId, SetupRegionRequest request)
    {
        // Blank names are rejected before any database work. The trimmed name is used for both the
        // lookup and the insert, so " North " and "North" resolve to the same row.
        if (string.IsNullOrWhiteSpace(request.Name))
            throw new Exception("Enter the region's name.");
        var company = await GetConfigurableCompanyAsync(companyId);
        using var cn = DapperConnection(company.DbConnectionString);
        // ExecuteScalarAsync<int?> gives null when no row matches. That null is what the `??`
        // below uses to decide whether to insert.
        var existingId = await cn.ExecuteScalarAsync<int?>(
            "SELECT `Id` FROM `TblRegions` WHERE `CountryId` = @CountryId AND `Name` = @Name LIMIT 1;",
            new { CountryId = request.CountryId, Name = request.Name.Trim() });
        // The INSERT and LAST_INSERT_ID run as one batch on the same connection, so the id
        // returned is the one this insert generated. When a matching row already exists,
        // RegionalName from the request is not written.
        var id = existingId ?? await cn.ExecuteScalarAsync<int>(
            """
            INSERT INTO `TblRegions` (`CountryId`, `Name`, `RegionalName`) VALUES (@CountryId, @Name, @RegionalName);
            SELECT LAST_INSERT_ID();
            """,
            new { CountryId = request.CountryId, Name = request.Name.Trim(), RegionalName = request.RegionalName });
        // The result echoes the trimmed name and uses the country as ParentId, whether the row was
        // found or inserted.
        return new SetupListItem { Id = id, Name = request.Name.Trim(), ParentId = request.CountryId };
    }

    /// <summary>Adds a city under a region; returns the existing row when there is one.</summary>
    public async Task<SetupListItem> AddSetupCityAsync(int companyId, SetupCityRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Name))
            throw new Exception("Enter the city's name.");
        // A region id below 1 means none was chosen. The CountryId is passed through as given and
        // is not checked here.
        if (request.RegionId < 1)
            throw new Exception("Choose the city's region first.");
        var company = await GetConfigurableCompanyAsync(companyId);
        using var cn = DapperConnection(company.DbConnectionString);
        // The duplicate check is scoped to the region, so two regions can each hold a city with
        // the same name as separate rows.
        var existingId = await cn.ExecuteScalarAsync<int?>(
            "SELECT `Id` FROM `TblCities` WHERE `RegionId` = @RegionId AND `Name` = @Name LIMIT 1;",
            new { request.RegionId, Name = request.Name.Trim() });
        var id = existingId ?? await cn.ExecuteScalarAsync<int>(
            """
            INSERT INTO `TblCities` (`CountryId`, `RegionId`, `Name`, `RegionalName`) VALUES (@CountryId, @RegionId, @Name, @RegionalName);
            SELECT LAST_INSERT_ID();
            """,
            new
            {
                CountryId = request.CountryId, request.RegionId,
                Name = request.Name.Trim(), RegionalName = request.RegionalName
            });
        // ParentId is the region here, not the country as it is for regions.
        return new SetupListItem { Id = id, Name = request.Name.Trim(), ParentId = request.RegionId };
    }

    /// <summary>
    /// Completes the company's setup: validates everything (plus the setup's users), resolves
    /// which library chart/templates to use, then finishes the tenant setup.
    /// Returns the non-fatal warnings.
    /// </summary>
    public async Task<List<string>> FinishSetupAsync(int companyId, TenantSetupOptions options, int adminUserId)
    {
        // These checks need no database and run first; each one throws on the first missing value
        // it finds.
        if (options.CountryId < 1) throw new Exception("Choose the company's country.");
        if (options.BaseCurrencyId < 1) throw new Exception("Choose the company's base currency.");
        if (string.IsNullOrWhiteSpace(options.BranchName) || string.IsNullOrWhiteSpace(options.BranchCode))
            throw new Exception("Enter the first branch's code and name.");
        if (string.IsNullOrWhiteSpace(options.WarehouseName) || string.IsNullOrWhiteSpace(options.WarehouseCode))
            throw new Exception("Enter the first warehouse's code and name.");

        var company = await GetConfigurableCompanyAsync(companyId);

        // The chart is only needed when the company's database has no accounts yet.
        ChartTemplateContent? chart = null;
        using (var cn = DapperConnection(company.DbConnectionString))
        {
            // When the company's database already has accounts, chart stays null and
            // options.ChartTemplateId is never read.
            var hasAccounts = await cn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM `TblAccount`;") > 0;
            if (!hasAccounts)
            {
                // A missing template, one with no content and one switched off all produce the
                // same message.
                var template = await GetChartTemplateAsync(options.ChartTemplateId)
                               ?? throw new Exception("Choose a chart of accounts.");
                if (template.Content == null || !template.IsActive) throw new Exception("Choose a chart of accounts.");
                chart = template.Content;
            }

            // The country code comes from the company's own database. If no row has that id, the
            // result is null and is passed on as null.
            var countryCode = await cn.ExecuteScalarAsync<string>(
                "SELECT `Code` FROM `TblCountries` WHERE `Id` = @Id;", new { Id = options.CountryId });
            // Setting problems and user problems are gathered into one list so that a single
            // exception reports all of them. Distinct removes messages repeated by both
            // validators, and the rest are joined with spaces.
            var problems = Database.ValidateSetupSettings(options, countryCode, company.CompanyVatRegNumber);
            problems.AddRange(await ValidateSetupUsersAsync(company, options, cn));
            if (problems.Count > 0)
                throw new Exception(string.Join(" ", problems.Distinct()));
        }

        // Templates are resolved only after validation has passed, so an invalid setup throws
        // before this step runs.
        await ResolveSetupTemplatesAsync(options);

        // Finish the setup in the company's database.
        company.CountryId = options.CountryId;
        company.CountryCode = null;
        // The tenant setup runs before the master update below. If it throws, SetupStep is not
        // advanced and the users are not added.
        await FinishTenantSetupAsync(company, options, chart);

        // Record the country and the setup step in the master.
        using (var cn = DapperConnection(company.DbConnectionString))
        {
            // If no country row matches, QueryFirstOrDefaultAsync returns the default tuple, and
            // null Code and Name are written.
            var country = await cn.QueryFirstOrDefaultAsync<(string Code, string Name)>(
                "SELECT `Code`, `Name` FROM `TblCountries` WHERE `Id` = @Id;", new { Id = options.CountryId });
            // SetupStep.MasterData is stored as its integer value. The completion time comes from
            // the database clock in UTC, not from the application.
            await ExecuteAsync(
                """
                UPDATE `TblCompanies` SET `CountryId` = @CountryId, `CountryCode` = @Code, `CountryName` = @Name,
                    `SetupStep` = @Step, `SetupCompletedAt` = UTC_TIMESTAMP()
                WHERE `Id` = @Id;
                """,
                new { CountryId = options.CountryId, Code = country.Code, Name = country.Name, Step = (int)SetupStep.MasterData, Id = companyId });
        }

        // Users are added only after the company record is updated. The warnings returned by that
        // call become the list this method returns.
        var warnings = await AddSetupUsersAsync(company, options);

        // Optionally also save the chosen templates to the library for other companies.
        var extra = await SaveSetupTemplatesToLibraryAsync(companyId, options, adminUserId);
        warnings.AddRange(extra.Select(t => "Not added to the library: " + t));

        return warnings;
    }

    /// <summary>
    /// JSON text of `null` deserializes to null, which becomes an empty chart; malformed JSON
    /// throws from the serializer.
    /// </summary>
    private static ChartTemplateContent ReadChartJson(string json) =>
        JsonSerializer.Deserialize<ChartTemplateContent>(json) ?? new ChartTemplateContent();

    // ---------------------------------------------------------- Charts of accounts

    /// <summary>Chart templates for the admin's library; or only the active ones.</summary>
    public async Task<List<LibChartTemplate>> GetChartTemplatesAsync(bool activeOnly)
    {
        // Only the constant WHERE fragment is interpolated. Built-in charts sort first, then the
        // rest by name.
        var rows = await GetDataListAsync<ChartTemplateRow>(
            $"""
             SELECT `Id`, `Name`, `BusinessType`, `Description`, `IsBuiltIn`, `IsActive`, `CreatedAt`, `UpdatedAt`, `AccountsJson`
             FROM `TblLibChartTemplate` {(activeOnly ? "WHERE `IsActive` = 1" : "")}
             ORDER BY `IsBuiltIn` DESC, `Name`;
             """);
        // ChartTemplateRow is returned as LibChartTemplate. Each row's JSON is parsed only to
        // count the non-group accounts and is then blanked, so list items carry neither the JSON
        // nor Content.
        return rows.Select<ChartTemplateRow, LibChartTemplate>(r =>
        {
            var content = ReadChartJson(r.AccountsJson);
            r.AccountCount = content.Accounts.Count(a => !a.IsGroup);
            r.AccountsJson = "";
            return r;
        }).ToList();
    }

    public async Task<LibChartTemplate?> GetChartTemplateAsync(int id)
    {
        // Unlike the list query, the single read keeps the parsed Content; FinishSetupAsync relies
        // on it. Null means there is no row with that id.
        var row = await GetDataSingleAsync<ChartTemplateRow>(
            """
            SELECT `Id`, `Name`, `BusinessType`, `Description`, `IsBuiltIn`, `IsActive`, `CreatedAt`, `UpdatedAt`, `AccountsJson`
            FROM `TblLibChartTemplate` WHERE `Id` = @Id;
            """, new { Id = id });
        if (row == null) return null;
        row.Content = ReadChartJson(row.AccountsJson);
        row.AccountCount = row.Content.Accounts.Count(a => !a.IsGroup);
        row.AccountsJson = "";
        return row;
    }

    /// <summary>Updates a hand-entered chart (a built-in one can only be toggled active/inactive).</summary>
    public async Task SaveChartTemplateAsync(LibChartTemplate template, int adminUserId)
    {
        // The stored row decides whether the chart is built-in; the flag on the incoming template
        // is not used.
        var existing = await GetChartTemplateAsync(template.Id)
                       ?? throw new Exception("The chart was not found.");
        // For built-in charts only IsActive is written and all other incoming fields are ignored.
        // The method returns before the name checks.
        if (existing.IsBuiltIn)
        {
            await ExecuteAsync("UPDATE `TblLibChartTemplate` SET `IsActive` = @IsActive WHERE `Id` = @Id;",
                new { template.IsActive, template.Id });
            return;
        }
        if (string.IsNullOrWhiteSpace(template.Name))
            throw new Exception("Enter the chart's name.");
        // The chart's own id is excluded, so saving a chart under its unchanged name passes.
        await EnsureUniqueChartNameAsync(template.Name, template.Id);
        // The `IsBuiltIn = 0` condition keeps this statement from altering a built-in row even if
        // one reaches it.
        await ExecuteAsync(
            """
            UPDATE `TblLibChartTemplate` SET `Name` = @Name, `BusinessType` = @BusinessType, `Description` = @Description, `IsActive` = @IsActive
            WHERE `Id` = @Id AND `IsBuiltIn` = 0;
            """,
            new { Name = template.Name.Trim(), template.BusinessType, template.Description, template.IsActive, template.Id });
    }

    public async Task DeleteChartTemplateAsync(int id)
    {
        // A missing chart and a built-in chart both throw, so only hand-entered charts reach the
        // DELETE.
        var existing = await GetChartTemplateAsync(id) ?? throw new Exception("The chart was not found.");
        if (existing.IsBuiltIn) throw new Exception("A built-in chart can't be deleted; switch it off instead.");
        await ExecuteAsync("DELETE FROM `TblLibChartTemplate` WHERE `Id` = @Id AND `IsBuiltIn` = 0;", new { Id = id });
    }

    /// <summary>Saves the company's current chart of accounts as a library template.</summary>
    public async Task<int> SaveChartFromCompanyAsync(ChartFromCompanyRequest request, int adminUserId)
    {
        if (string.IsNullOrWhiteSpace(request.Name))
            throw new Exception("Enter a name for the chart.");
        // Passing 0 as the excluded id compares the name against every existing row. The name is
        // checked before the tenant connection is opened.
        await EnsureUniqueChartNameAsync(request.Name, 0);
        var connection = await GetTenantConnectionForAdminAsync(request.CompanyId);
        var content = await ReadTenantChartAsync(connection);
        // Only the first five problems go into the message, to keep it short for a large chart.
        var problems = Database.ValidateChart(content);
        if (problems.Count > 0)
            throw new Exception("The company's chart can't be used as a template: " + string.Join(" ", problems.Take(5)));
        // The tenant chart is stored as serialized JSON in a new non-built-in row, and the new id
        // is returned.
        return await ExecuteScalarAsync<int>(
            """
            INSERT INTO `TblLibChartTemplate` (`Name`, `BusinessType`, `Description`, `AccountsJson`, `IsBuiltIn`, `CreatedBy`)
            VALUES (@Name, @BusinessType, @Description, @AccountsJson, 0, @CreatedBy);
            SELECT LAST_INSERT_ID();
            """,
            new
            {
                Name = request.Name.Trim(), request.BusinessType, request.Description,
                AccountsJson = JsonSerializer.Serialize(content), CreatedBy = adminUserId
            });
    }

    private async Task EnsureUniqueChartNameAsync(string name, int exceptId)
    {
        // Names are compared after trimming, matching the trimmed value the save paths write. Ids
        // are excluded with `<>`, so 0 excludes nothing.
        if (await ExecuteScalarAsync<int>("SELECT COUNT(*) FROM `TblLibChartTemplate` WHERE `Name` = @Name AND `Id` <> @Id;", new
        {
            Name = name.Trim(),
            Id = exceptId
        }) > 0)
        {
            throw new Exception("A chart with that name is already in the library.");
        }
    }

    // ------------------------------------------------------- Templates & emails

    public async Task<List<LibPrintTemplate>> GetPrintTemplatesAsync(bool activeOnly)
    {
        // The LEFT JOIN keeps templates that have no source company. Rows are grouped by document
        // type, built-ins first, then by id.
        return (await GetDataListAsync<LibPrintTemplate>(
            $"""
             SELECT {PrintColumns} FROM `TblLibPrintTemplate` t LEFT JOIN `TblCompanies` c ON c.`Id` = t.`SourceCompanyId`
             {(activeOnly ? "WHERE t.`IsActive` = 1" : "")}
             ORDER BY t.`VchTypeId`, t.`IsBuiltIn` DESC, t.`Id`;
             """)).ToList();
    }

    public async Task<LibPrintTemplate?> GetPrintTemplateAsync(int id) => await GetDataSingleAsync<LibPrintTemplate>(
        $"SELECT {PrintColumns} FROM `TblLibPrintTemplate` t LEFT JOIN `TblCompanies` c ON c.`Id` = t.`SourceCompanyId` WHERE t.`Id` = @Id;",
        new { Id = id });

    /// <summary>
    /// Adds or updates a library template. A built-in one can only be toggled active/inactive
    /// (deleting it would break the default for its document type).
    /// </summary>
    public async Task<int> SavePrintTemplateAsync(LibPrintTemplate template, int adminUserId)
    {
        // An id above 0 means an update. New templates skip the lookup and go straight to
        // validation.
        if (template.Id > 0)
        {
            var existing = await GetPrintTemplateAsync(template.Id)
                ?? throw new Exception("The template was not found.");
            // A built-in template returns its id after writing only IsActive, without validation
            // or a name check.
            if (existing.IsBuiltIn)
            {
                await ExecuteAsync("UPDATE `TblLibPrintTemplate` SET `IsActive` = @IsActive WHERE `Id` = @Id;",
                    new { template.IsActive, template.Id });
                return template.Id;
            }
        }
        // Names only need to be unique within one document type, so the same name can exist under
        // two types.
        CheckTemplate(template.VchTypeId, template.Name, template.HtmlContent);
        await EnsureUniqueTemplateNameAsync("TblLibPrintTemplate", template.VchTypeId, template.Name, template.Id);

        // Page size and orientation are normalised. For example, "Legal" becomes "A4", and
        // "landscape" in lower case becomes "Portrait" because the match is exact.
        var p = new
        {
            template.Id, template.VchTypeId, Name = template.Name.Trim(), template.Description, template.HtmlContent,
            PageSize = PageSizeOf(template.PageSize), Orientation = OrientationOf(template.Orientation),
            template.IsActive, template.SourceCompanyId, CreatedBy = adminUserId
        };
        // The update keeps `IsBuiltIn = 0` in its WHERE and returns the caller's id.
        if (template.Id > 0)
        {
            await ExecuteAsync(
                """
                UPDATE `TblLibPrintTemplate` SET `VchTypeId` = @VchTypeId, `Name` = @Name, `Description` = @Description, `HtmlContent` = @HtmlContent,
                    `PageSize` = @PageSize, `Orientation` = @Orientation, `IsActive` = @IsActive
                WHERE `Id` = @Id AND `IsBuiltIn` = 0;
                """, p);
            return template.Id;
        }
        // Inserted templates are always non-built-in, and the new id comes from LAST_INSERT_ID in
        // the same batch.
        return await ExecuteScalarAsync<int>(
            """
            INSERT INTO `TblLibPrintTemplate` (`VchTypeId`, `Name`, `Description`, `HtmlContent`, `PageSize`, `Orientation`, `IsBuiltIn`, `IsActive`, `SourceCompanyId`, `CreatedBy`)
            VALUES (@VchTypeId, @Name, @Description, @HtmlContent, @PageSize, @Orientation, 0, @IsActive, @SourceCompanyId, @CreatedBy);
            SELECT LAST_INSERT_ID();
            """, p);
    }

    public async Task DeletePrintTemplateAsync(int id)
    {
        var existing = await GetPrintTemplateAsync(id) ?? throw new Exception("The template was not found.");
        if (existing.IsBuiltIn) throw new Exception("A built-in template can't be deleted; switch it off instead.");
        await ExecuteAsync("DELETE FROM `TblLibPrintTemplate` WHERE `Id` = @Id AND `IsBuiltIn` = 0;", new { Id = id });
    }

    public async Task<List<LibEmailTemplate>> GetEmailTemplatesAsync(bool activeOnly)
    {
        return (await GetDataListAsync<LibEmailTemplate>(
            $"""
             SELECT {EmailColumns} FROM `TblLibEmailTemplate` t LEFT JOIN `TblCompanies` c ON c.`Id` = t.`SourceCompanyId`
             {(activeOnly ? "WHERE t.`IsActive` = 1" : "")}
             ORDER BY t.`VchTypeId`, t.`IsBuiltIn` DESC, t.`Id`;
             """)).ToList();
    }

    /// <summary>
    /// Uses the same LEFT JOIN pattern as the print read; null means there is no template with that
    /// id.
    /// </summary>
    public async Task<LibEmailTemplate?> GetEmailTemplateAsync(int id) => await GetDataSingleAsync<LibEmailTemplate>(
        $"SELECT {EmailColumns} FROM `TblLibEmailTemplate` t LEFT JOIN `TblCompanies` c ON c.`Id` = t.`SourceCompanyId` WHERE t.`Id` = @Id;",
        new { Id = id });

    public async Task<int> SaveEmailTemplateAsync(LibEmailTemplate template, int adminUserId)
    {
        if (template.Id > 0)
        {
            // The built-in path mirrors the print save: it toggles IsActive only and returns
            // early.
            var existing = await GetEmailTemplateAsync(template.Id)
                ?? throw new Exception("The template was not found.");
            if (existing.IsBuiltIn)
            {
                await ExecuteAsync("UPDATE `TblLibEmailTemplate` SET `IsActive` = @IsActive WHERE `Id` = @Id;",
                    new { template.IsActive, template.Id });
                return template.Id;
            }
        }
        CheckTemplate(template.VchTypeId, template.Name, template.BodyHtml);
        // Email templates also need a subject, which is stored trimmed.
        if (string.IsNullOrWhiteSpace(template.Subject))
            throw new Exception("Enter the email's subject.");
        // CheckTemplate has already required a known document type; this narrows it to types
        // flagged for email.
        if (!TemplateDocumentTypes.All.Any(t => t.Id == template.VchTypeId && t.IsEmail))
            throw new Exception("Fiscal can't email this document type.");
        await EnsureUniqueTemplateNameAsync("TblLibEmailTemplate", template.VchTypeId, template.Name, template.Id);

        var p = new
        {
            template.Id, template.VchTypeId, Name = template.Name.Trim(), Subject = template.Subject.Trim(),
            template.BodyHtml, template.IsActive, template.SourceCompanyId, CreatedBy = adminUserId
        };
        if (template.Id > 0)
        {
            await ExecuteAsync(
                """
                UPDATE `TblLibEmailTemplate` SET `VchTypeId` = @VchTypeId, `Name` = @Name, `Subject` = @Subject, `BodyHtml` = @BodyHtml, `IsActive` = @IsActive
                WHERE `Id` = @Id AND `IsBuiltIn` = 0;
                """, p);
            return template.Id;
        }
        return await ExecuteScalarAsync<int>(
            """
            INSERT INTO `TblLibEmailTemplate` (`VchTypeId`, `Name`, `Subject`, `BodyHtml`, `IsBuiltIn`, `IsActive`, `SourceCompanyId`, `CreatedBy`)
            VALUES (@VchTypeId, @Name, @Subject, @BodyHtml, 0, @IsActive, @SourceCompanyId, @CreatedBy);
            SELECT LAST_INSERT_ID();
            """, p);
    }

    public async Task DeleteEmailTemplateAsync(int id)
    {
        var existing = await GetEmailTemplateAsync(id) ?? throw new Exception("The template was not found.");
        // Built-in email templates follow the same delete rule as print templates.
        if (existing.IsBuiltIn) throw new Exception("A built-in template can't be deleted; switch it off instead.");
        await ExecuteAsync("DELETE FROM `TblLibEmailTemplate` WHERE `Id` = @Id AND `IsBuiltIn` = 0;", new { Id = id });
    }

    /// <summary>
    /// Checks run in order: document type, then name, then length, then content. The first failure
    /// is the one reported.
    /// </summary>
    static void CheckTemplate(int vchTypeId, string name, string html)
    {
        if (!TemplateDocumentTypes.All.Any(t => t.Id == vchTypeId))
            throw new Exception("Choose the document type.");
        if (string.IsNullOrWhiteSpace(name))
            throw new Exception("Enter the template's name.");
        // The limit applies to the trimmed name, so 151 characters of text plus surrounding spaces
        // still fails, while 150 plus spaces passes.
        if (name.Trim().Length > 150) throw new Exception("The name can be at most 150 characters.");
        if (string.IsNullOrWhiteSpace(html))
            throw new Exception("The template is empty.");
    }

    /// <summary>
    /// Any value other than the three listed sizes, including null, falls back to "A4".
    /// </summary>
    static string PageSizeOf(string size) => size is "A4" or "A5" or "Letter" ? size : "A4";

    static string OrientationOf(string orientation) => orientation == "Landscape" ? "Landscape" : "Portrait";

    private async Task EnsureUniqueTemplateNameAsync(string table, int vchTypeId, string name, int exceptId)
    {
        // The table name is spliced into the SQL text. In this class it only ever receives the two
        // literal library table names.
        if (await ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM `" + table + "` WHERE `VchTypeId` = @VchTypeId AND `Name` = @Name AND `Id` <> @Id;",
                new { VchTypeId = vchTypeId, Name = name.Trim(), Id = exceptId }) > 0)
            throw new Exception("The library already has a " + TemplateDocumentTypes.NameOf(vchTypeId).ToLowerInvariant() +
                                " template with that name.");
    }

    /// <summary>The company's own print (or active email) templates of the library's document types.</summary>
    public async Task<List<CompanyTemplateItem>> GetCompanyTemplatesAsync(int companyId, bool isEmail)
    {
        // The connection string is obtained for the company and the query runs against the
        // company's own database.
        var connection = await GetTenantConnectionForAdminAsync(companyId);
        // Email mode keeps only types flagged for email; print mode takes every library document
        // type.
        var types = TemplateDocumentTypes.All.Where(t => !isEmail || t.IsEmail).Select(t => t.Id).ToArray();
        using var cn = DapperConnection(connection);
        // Only the email query filters on IsActive; print templates are listed whether active or
        // not. Dapper expands `IN @Types` from the array.
        var sql = isEmail
            ? "SELECT t.`Id`, t.`VchTypeId`, t.`Name`, v.`Name` AS `VoucherTypeName`, t.`IsDefault` FROM `TblEmailTemplate` t LEFT JOIN `TblVoucherType` v ON v.`Id` = t.`VchTypeId` WHERE t.`IsActive` = 1 AND t.`VchTypeId` IN @Types ORDER BY t.`VchTypeId`, t.`Name`;"
            : "SELECT t.`Id`, t.`VchTypeId`, t.`Name`, v.`Name` AS `VoucherTypeName`, t.`IsDefault` FROM `TblVoucherTemplate` t LEFT JOIN `TblVoucherType` v ON v.`Id` = t.`VchTypeId` WHERE t.`VchTypeId` IN @Types ORDER BY t.`VchTypeId`, t.`Name`;";
        return (await cn.QueryAsync<CompanyTemplateItem>(sql, new { Types = types })).ToList();
    }

    /// <summary>Copies one of the company's templates into the library.</summary>
    public async Task<int> SaveTemplateFromCompanyAsync(TemplateFromCompanyRequest request, int adminUserId)
    {
        var connection = await GetTenantConnectionForAdminAsync(request.CompanyId);
        using var cn = DapperConnection(connection);
        if (request.IsEmail)
        {
            // With no matching row, QueryFirstOrDefaultAsync returns the default tuple, so a null
            // BodyHtml is the not-found signal.
            var email = await cn.QueryFirstOrDefaultAsync<(int VchTypeId, string Subject, string BodyHtml)>(
                "SELECT `VchTypeId`, `Subject`, `BodyHtml` FROM `TblEmailTemplate` WHERE `Id` = @Id;",
                new { Id = request.TemplateId });
            if (email.BodyHtml == null)
                throw new Exception("The company's template was not found.");
            // The copy goes through the normal save with Id 0. That means a new row is inserted
            // after the same validation and name check, under the name from the request.
            return await SaveEmailTemplateAsync(new LibEmailTemplate
            {
                VchTypeId = email.VchTypeId, Name = request.Name, Subject = email.Subject, BodyHtml = email.BodyHtml,
                SourceCompanyId = request.CompanyId
            }, adminUserId);
        }

        // Same pattern for print templates: a null HtmlContent means no row, and page size and
        // orientation are normalised by SavePrintTemplateAsync.
        var print = await cn.QueryFirstOrDefaultAsync<(int VchTypeId, string HtmlContent, string PageSize, string Orientation)>(
            "SELECT `VchTypeId`, `HtmlContent`, `PageSize`, `Orientation` FROM `TblVoucherTemplate` WHERE `Id` = @Id;",
            new { Id = request.TemplateId });
        if (print.HtmlContent == null)
            throw new Exception("The company's template was not found.");
        return await SavePrintTemplateAsync(new LibPrintTemplate
        {
            VchTypeId = print.VchTypeId, Name = request.Name, Description = request.Description,
            HtmlContent = print.HtmlContent, PageSize = print.PageSize, Orientation = print.Orientation,
            SourceCompanyId = request.CompanyId
        }, adminUserId);
    }
}
