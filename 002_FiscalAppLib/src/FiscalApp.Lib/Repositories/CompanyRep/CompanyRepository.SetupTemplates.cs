/*
 * Previews document templates against a tenant company's details and handles the print and email
 * template choices made during tenant setup. PreviewTemplateAsync merges the tenant company, a
 * stored or uploaded logo and sample fallbacks into a rendered body and subject.
 * AddSetupTemplatesAsync offers a default library template for each document type that has no
 * template in the tenant database yet. ResolveSetupTemplatesAsync validates and completes the
 * admin's choices, filling every kept choice's Html. SaveSetupTemplatesToLibraryAsync reads that
 * Html unchecked, so it must run after ResolveSetupTemplatesAsync. The private row classes at the
 * end are plain property holders.
 */
using System.Data;
using System.Text.Json;
using Dapper;
using ClosedXML.Excel;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Models.CommonModels;
using FiscalApp.Models.CompanyModels;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.UserModels;
using FiscalApp.Lib.Services;

namespace FiscalApp.Lib.Repositories.CompanyRep;

public partial class CompanyRepository : RepoBase, ICompanyRepository
{
    /// <summary>Arabic-speaking countries, by ISO code.</summary>
    private static readonly HashSet<string> ArabicCountries =
        ["SA", "AE", "KW", "BH", "OM", "QA", "EG", "JO", "LB", "IQ", "YE", "MA", "TN", "DZ", "LY", "SD", "SY", "PS"];

    /// <summary>Quotes a MySQL identifier.</summary>
    internal static string QuoteIdentifier(string name) => $"`{name.Replace("`", "``")}`";

    /// <summary>
    /// Builds a preview from sample company data, upgraded to the real company when one is found,
    /// then renders it through TemplateSamples.Render. A logo uploaded with the request wins over
    /// any logo stored on the company.
    /// </summary>
    public async Task<TemplatePreviewResult> PreviewTemplateAsync(TemplatePreviewRequest request)
    {
        // A template's business variables (CompanyName, VAT number, address...) come
        // from the tenant company. Sample data is the fallback.
        var tenant = TemplateSamples.SampleCompany();
        // A null or non-positive CompanyId, or an id with no matching company, keeps the sample
        // company for every business variable.
        if (request.CompanyId is > 0 and var companyId
            && await GetByIdAsync(companyId) is { } company)
        {
            // The sample tenant is replaced as a whole, so no sample value survives once a real
            // company is found; a missing CompanyName becomes an empty name.
            tenant = new TenantCompany
            {
                Name = company.CompanyName ?? "",
                CompanyRegName = company.CompanyRegName,
                CompanyRegRegionalName = company.CompanyRegRegionalName,
                CompanyRegNumber = company.CompanyRegNumber,
                CompanyVatRegNumber = company.CompanyVatRegNumber,
                BuildingNo = company.BuildingNo,
                StreetName = company.StreetName,
                District = company.District,
                PostalCode = company.PostalCode,
                AdditionalNo = company.AdditionalNo,
                country = new() { Name = company.CountryName }
            };

            // Provision preview has no logo upload, so choose the one already stored on the
            // tenant company. Settings previews pass the selected upload instead.
            if (string.IsNullOrWhiteSpace(request.LogoBase64)
                && company.SetupStep >= 1 && !string.IsNullOrWhiteSpace(company.DbConnectionString)
                && !company.DbConnectionString.Contains("server_name"))
            {
                // Any failure, from opening the connection to running the query, is swallowed so
                // the preview still renders. The stored logo is only tried after setup step 1,
                // with a non-blank connection string that does not contain the text server_name.
                try
                {
                    using var cn = DapperConnection(company.DbConnectionString);
                    // Reads the logo from a single row of the tenant database; with no rows the
                    // scalar comes back empty and the template shows its text fallback.
                    tenant.LogoImage = await cn.ExecuteScalarAsync<byte[]>("SELECT `LogoImage` FROM `TblTenantCompany` LIMIT 1;");
                }
                catch
                {
                    // No usable tenant database or logo; the template will show its text fallback.
                }
            }
        }

        // This runs after the stored-logo lookup, so a valid upload replaces a logo read from the
        // tenant database.
        if (!string.IsNullOrWhiteSpace(request.LogoBase64))
        {
            // Invalid base64 leaves whatever logo was already set, either the stored one or the
            // sample one.
            try { tenant.LogoImage = Convert.FromBase64String(request.LogoBase64); }
            catch (FormatException) { /* a bad logo must not break the preview */ }
        }

        // A null Html renders as an empty body, while the subject is passed through as given.
        var (html, subject) = TemplateSamples.Render(
            request.VchTypeId, request.Html ?? "", request.Subject,
            request.IsEmail, tenant, request.CurrencyCode);
        return new TemplatePreviewResult { Html = html, Subject = subject };
    }

    /// <summary>Adds every document type that does not yet have a template to the options the
    /// tenant admin reviews. Picks the first library template per type as the default.</summary>
    private async Task AddSetupTemplatesAsync(CompanySetupData data, IDbConnection cn)
    {
        // The full library lists are kept on data so the admin can pick something other than the
        // suggested defaults.
        data.PrintTemplates = await GetPrintTemplatesAsync(true);
        data.EmailTemplates = await GetEmailTemplatesAsync(true);

        // Document types that already carry a seeded template on that side.
        data.PrintTypesWithTemplates = [.. await cn.QueryAsync<int>(
            "SELECT DISTINCT `VchTypeId` FROM `TblVoucherTemplate`;")];
        // Distinct type ids from the tenant database: any existing row for a type suppresses the
        // default for it, on that side only.
        data.EmailTypesWithTemplates = [.. await cn.QueryAsync<int>(
            "SELECT DISTINCT `VchTypeId` FROM `TblEmailTemplate`;")];

        // Print and email are judged independently, so a type can receive a print default, an
        // email default, both, or neither.
        foreach (var (id, _, sendable) in TemplateDocumentTypes.All)
        {
            if (!data.PrintTypesWithTemplates.Contains(id))
            {
                // The first matching template in list order becomes the default; a type with no
                // library print template gets no entry.
                if (data.PrintTemplates.FirstOrDefault(t => t.VchTypeId == id) is { } print)
                    data.Defaults.PrintTemplates.Add(new SetupTemplateChoice
                    {
                        VchTypeId = id,
                        LibraryTemplateId = print.Id,
                        Name = print.Name,
                        PageSize = print.PageSize,
                        Orientation = print.Orientation
                    });
            }

            // Email defaults are only offered for types whose third tuple element is true.
            if (sendable && !data.EmailTypesWithTemplates.Contains(id)
                && data.EmailTemplates.FirstOrDefault(t => t.VchTypeId == id) is { } email)
            {
                data.Defaults.EmailTemplates.Add(new SetupTemplateChoice
                {
                    VchTypeId = id,
                    LibraryTemplateId = email.Id,
                    Name       = email.Name
                });
            }
        }
    }

    /// <summary>Validates the admin's template choices and fills in what was not customized:
    /// an inline <c>Html</c> overrides the chosen library template's body. A customized
    /// template can optionally be saved back to the library under a new name.</summary>
    private async Task ResolveSetupTemplatesAsync(TenantSetupOptions options)
    {
        // Keyed by template id to check each choice by id. ToDictionary throws if the library
        // returns a repeated id.
        var prints = (await GetPrintTemplatesAsync(false)).ToDictionary(t => t.Id);
        var emails = (await GetEmailTemplatesAsync(false)).ToDictionary(t => t.Id);

        // One template per document type. If a client sends duplicates, the first
        // choice wins.
        options.PrintTemplates = options.PrintTemplates
            .Where(c => c.LibraryTemplateId > 0
                        && TemplateDocumentTypes.All.Any(t => t.Id == c.VchTypeId))
            .GroupBy(c => c.VchTypeId).Select(g => g.First()).ToList();

        // Every choice that survives the filter is checked against the library and completed in
        // place on options.
        foreach (var choice in options.PrintTemplates)
        {
            // The id must exist in the library and belong to the same document type, so an id
            // moved to another type is refused like a deleted one.
            if (!prints.TryGetValue(choice.LibraryTemplateId, out var lib) || lib.VchTypeId != choice.VchTypeId)
                throw new Exception($"The {TemplateDocumentTypes.NameOf(choice.VchTypeId).ToLowerInvariant()} print template is no longer in the library. Choose another.");
            // An older client may omit Name, but the tenant's Library can require it.
            if (string.IsNullOrWhiteSpace(choice.Name)) choice.Name = lib.Name;

            // A null Html means the library template was kept unchanged. It copies the library
            // body, page size and orientation, so client paper settings are overridden. An empty
            // or whitespace Html is instead an error.
            if (choice.Html == null)
            {
                // Keep the library body and paper setup
                choice.Html        = lib.HtmlContent;
                choice.PageSize    = lib.PageSize;
                choice.Orientation = lib.Orientation;
                // Wire templates already travel as library IDs. Never rewrite a shared
                // library row because a tenant selected its current content unchanged.
                choice.SaveToLibrary = false;
            }
            else if (string.IsNullOrWhiteSpace(choice.Html))
                throw new Exception($"The customized {TemplateDocumentTypes.NameOf(choice.VchTypeId).ToLowerInvariant()} template is empty.");
            // Runs for library and customized choices alike, so client-supplied paper settings are
            // normalized too.
            choice.PageSize    = PageSizeOf(choice.PageSize);
            choice.Orientation = OrientationOf(choice.Orientation);
        }

        // Email choices must also name a type flagged IsEmail; others are dropped silently, like
        // choices with LibraryTemplateId 0 or an unknown type.
        options.EmailTemplates = options.EmailTemplates
            .Where(c => c.LibraryTemplateId > 0
                        && TemplateDocumentTypes.All.Any(t => t.Id == c.VchTypeId && t.IsEmail))
            .GroupBy(c => c.VchTypeId).Select(g => g.First()).ToList();

        // Same checks as the print loop, against the email library, with subject in place of paper
        // setup.
        foreach (var choice in options.EmailTemplates)
        {
            if (!emails.TryGetValue(choice.LibraryTemplateId, out var lib) || lib.VchTypeId != choice.VchTypeId)
                throw new Exception($"The {TemplateDocumentTypes.NameOf(choice.VchTypeId).ToLowerInvariant()} email template is no longer in the library. Choose another.");
            if (string.IsNullOrWhiteSpace(choice.Name)) choice.Name = lib.Name;

            // Uncustomized email choices take both body and subject from the library and are never
            // saved back.
            if (choice.Html == null)
            {
                choice.Html    = lib.BodyHtml;
                choice.Subject = lib.Subject;
                choice.SaveToLibrary = false;
            }
            else if (string.IsNullOrWhiteSpace(choice.Html))
                throw new Exception($"The customized {TemplateDocumentTypes.NameOf(choice.VchTypeId).ToLowerInvariant()} email is empty.");
            // A customized body with a blank subject still gets the library subject, so every
            // resolved email choice has one.
            if (string.IsNullOrWhiteSpace(choice.Subject)) choice.Subject = lib.Subject;
        }

        // A save-copy needs a valid, unique library name up front
        foreach (var choice in options.PrintTemplates.Where(c => c.SaveToLibrary))
        {
            // Without a separate library name the copy is saved under the template's own name,
            // already filled from the library if blank.
            if (string.IsNullOrWhiteSpace(choice.LibraryName)) choice.LibraryName = choice.Name;
            // Uniqueness is checked here during validation, before any library row is written by
            // SaveSetupTemplatesToLibraryAsync.
            await EnsureUniqueTemplateNameAsync("TblLibPrintTemplate", choice.VchTypeId, choice.LibraryName!, 0);
        }
        foreach (var choice in options.EmailTemplates.Where(c => c.SaveToLibrary))
        {
            if (string.IsNullOrWhiteSpace(choice.LibraryName)) choice.LibraryName = choice.Name;
            await EnsureUniqueTemplateNameAsync("TblLibEmailTemplate", choice.VchTypeId, choice.LibraryName!, 0);
        }
    }

    /// <summary>Saves the customized templates that asked for "Save to Library" as new
    /// library rows. Returns the names that could not be saved (each with its reason).</summary>
    private async Task<List<string>> SaveSetupTemplatesToLibraryAsync(int companyId, TenantSetupOptions options, int adminUserId)
    {
        // Save failures are collected rather than thrown, so one bad copy does not stop the others
        // or the caller.
        var failed = new List<string>();

        // Only choices still flagged after ResolveSetupTemplatesAsync are saved; that method
        // clears the flag on uncustomized choices.
        foreach (var choice in options.PrintTemplates.Where(c => c.SaveToLibrary))
        {
            try
            {
                // The company name is queried again for each saved print template. With no name
                // found the description reads "Customized for " followed by nothing.
                await SavePrintTemplateAsync(new LibPrintTemplate
                {
                    VchTypeId   = choice.VchTypeId,
                    Name        = choice.LibraryName ?? choice.Name!,
                    Description = $"Customized for {await GetCompanyNameAsync(companyId)}",
                    HtmlContent = choice.Html!,
                    PageSize    = choice.PageSize,
                    Orientation = choice.Orientation,
                    SourceCompanyId = companyId
                }, adminUserId);
            }
            catch (Exception ex) { failed.Add($"{choice.LibraryName}: {ex.Message}"); }
        }

        // Email copies follow the same rules: they are tagged with the source company and any
        // failure is only recorded.
        foreach (var choice in options.EmailTemplates.Where(c => c.SaveToLibrary))
        {
            try
            {
                // A null subject is stored as an empty string.
                await SaveEmailTemplateAsync(new LibEmailTemplate
                {
                    VchTypeId   = choice.VchTypeId,
                    Name        = choice.LibraryName ?? choice.Name!,
                    Subject     = choice.Subject ?? "",
                    BodyHtml    = choice.Html!,
                    SourceCompanyId = companyId
                }, adminUserId);
            }
            catch (Exception ex) { failed.Add($"{choice.LibraryName}: {ex.Message}"); }
        }

        // An empty list means every requested copy was saved, or none was requested.
        return failed;
    }

    /// <summary>
    /// Reads the name from the platform company table by id for the library descriptions above.
    /// </summary>
    private async Task<string?> GetCompanyNameAsync(int companyId) =>
        await ExecuteScalarAsync<string>(
            "SELECT `CompanyName` FROM `TblCompanies` WHERE `Id` = @Id;", new { Id = companyId });

    /// <summary>
    /// Device and branch pairing, with BranchName defaulting to empty rather than null.
    /// </summary>
    private sealed class CounterDeviceRow
    {
        public int DeviceId   { get; set; }
        public int BranchId   { get; set; }
        public string BranchName { get; set; } = "";
    }

    /// <summary>
    /// Both values are nullable, so a user without saved preferences maps with nulls.
    /// </summary>
    private class UserLanguageRow
    {
        public string? UiLanguage      { get; set; }
        public string? DefaultNavGroup { get; set; }
    }

    /// <summary>
    /// Pairs a company id with its tenant connection string, which defaults to empty rather than
    /// null.
    /// </summary>
    private class CompanyConnection
    {
        public int Id { get; set; }
        public string DbConnectionString { get; set; } = "";
    }

    /// <summary>
    /// Holds a setting value with who changed it and when; all three can be null.
    /// </summary>
    private class PlatformSettingRow
    {
        public string? SettingValue    { get; set; }
        public DateTime? UpdatedAt     { get; set; }
        public string? UpdatedByName   { get; set; }
    }

    /// <summary>
    /// A tenant user with a role name that may be null.
    /// </summary>
    private class TenantUserRow
    {
        public int Id          { get; set; }
        public string? Name    { get; set; }
        public bool IsMaster   { get; set; }
        public bool IsActive   { get; set; }
        public string? RoleName { get; set; }
    }

    /// <summary>
    /// Route details for a company's link to a partner: environment, submit path, encrypted secret,
    /// link status and partner flags.
    /// </summary>
    private sealed class FenrezoRouteRow
    {
        public int CompanyId     { get; set; }
        public int PartnerAspId  { get; set; }
        public int Environment   { get; set; }
        public string? SubmitPath { get; set; }
        public string? ClientSecretEncrypted { get; set; }
        public FiscalApp.Models.EInvoicingModels.EInvoiceLinkStatus Status { get; set; }
        public bool PartnerActive { get; set; }
        public string AspCode    { get; set; } = "";
        public string BaseUrl    { get; set; } = "";
        public string Trn        { get; set; } = "";
        public string ClientId   { get; set; } = "";
    }

    /// <summary>
    /// A device with the user it belongs to, a PIN hash and a failure count.
    /// </summary>
    private sealed class MobileDeviceRow
    {
        public int Id          { get; set; }
        public int UserId      { get; set; }
        public string? PinHash { get; set; }
        public int FailedCount { get; set; }
    }

    /// <summary>
    /// User flags and contact fields; Name and Email default to empty strings.
    /// </summary>
    private sealed class MobileUserRow
    {
        public int Id         { get; set; }
        public bool IsMaster  { get; set; }
        public bool IsActive  { get; set; }
        public bool IsPosOnly { get; set; }
        public string Name    { get; set; } = "";
        public string Email   { get; set; } = "";
    }

    /// <summary>
    /// Like MobileUserRow but with a PIN hash that can be null.
    /// </summary>
    private sealed class PosUserRow
    {
        public int Id            { get; set; }
        public bool IsMaster     { get; set; }
        public bool IsActive     { get; set; }
        public bool IsPosOnly    { get; set; }
        public string? PosPinHash { get; set; }
        public string Name       { get; set; } = "";
        public string Email      { get; set; } = "";
    }

    /// <summary>
    /// Links a device to a terminal and the branch name it is shown under.
    /// </summary>
    private sealed class PosDeviceRow
    {
        public int DeviceId        { get; set; }
        public int TerminalId      { get; set; }
        public string TerminalCode { get; set; } = "";
        public string TerminalName { get; set; } = "";
        public string BranchName   { get; set; } = "";
    }

    /// <summary>
    /// Adds AccountsJson as raw text on top of LibChartTemplate's own members.
    /// </summary>
    private class ChartTemplateRow : LibChartTemplate
    {
        public string AccountsJson { get; set; } = "";
    }
}
