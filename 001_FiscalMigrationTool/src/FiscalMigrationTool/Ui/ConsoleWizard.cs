/*
 * Runs the interactive migration wizard: a loop draws a banner, reloads every saved customer
 * profile and lets the operator pick one or create one, then passes the profile to the customer
 * menu. Creating a profile walks three steps: the old SQL Server database, the new MySQL database,
 * and defaults read from that new database. The profile is saved after each step that succeeds, so
 * backing out later keeps earlier work. EnsureReadyAsync reuses the same step methods to fill in
 * only what a profile still lacks. Each remote call goes through WithSpinner, whose result carries
 * either an Error or a Value.
 */
using Dapper;
using FiscalApp.Lib;
using FiscalMigrationTool.Config;
using FiscalMigrationTool.Migration;
using Spectre.Console;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace FiscalMigrationTool.Ui;

/// <summary>
/// The interactive console: simple menus, everything walked step by step — no raw commands for the
/// operator to type. Several customers are kept, one migration profile each.
/// </summary>
public static partial class ConsoleWizard
{
    /// <summary>
    /// Resolves the name against the program's base directory, so the result does not depend on the
    /// current working directory.
    /// </summary>
    static string AppFolder(string name) => Path.Combine(AppContext.BaseDirectory, name);

    public static async Task RunAsync()
    {
        // Profiles are reloaded on every pass, so a customer created in the previous pass shows up
        // in the list; picking "Exit" is the only way out of the loop.
        while (true)
        {
            ShowBanner();
            var profiles = MigrationProfile.LoadAll();

            var choices = new List<string> { "+ Set up a new customer" };
            choices.AddRange(profiles.Select(p => p.CustomerName));
            choices.Add("Exit");
            var pick = Choose(profiles.Count == 0 ? "No customers set up yet. Start with a new one:"
                                                  : "Which customer are you migrating?", choices, c => c);
            if (pick == "Exit") return;

            // A picked customer is matched back to its profile by exact name text, taking the
            // first match. CreateProfileAsync returns null only when step 1 is abandoned, and then
            // the loop simply redraws the list.
            var profile = pick == "+ Set up a new customer" ? await CreateProfileAsync() : profiles.First(p => p.CustomerName == pick);
            if (profile is not null) await CustomerMenuAsync(profile);
        }
    }

    static void ShowBanner()
    {
        // The screen is cleared only on a real terminal; when output is redirected, the banner is
        // just appended.
        if (!Console.IsOutputRedirected) AnsiConsole.Clear();
        AnsiConsole.Write(new FigletText("Fiscal").Color(Color.SteelBlue1));
        AnsiConsole.Write(new Rule("[bold]Data migration — old Fiscal desktop to FiscalApp online[/]").LeftJustified());
        AnsiConsole.WriteLine();
    }

    static void ShowProfile(MigrationProfile p)
    {
        // Set values are escaped so brackets in names are not read as Spectre markup; an unset
        // section shows red "not set" instead of partial values.
        string Val(bool set, string text) => set ? Markup.Escape(text) : "[red]not set[/]";
        var grid = new Grid().AddColumn(new GridColumn().NoWrap()).AddColumn();
        grid.AddRow("[grey]Customer[/]", $"[bold]{Markup.Escape(p.CustomerName)}[/]");
        grid.AddRow("[grey]From (old)[/]", Val(p.IsOldDbSet, $"{p.OldServer} / {p.OldDatabase} — company: {p.SourceCompanyName} (#{p.SourceCompanyId})"));
        grid.AddRow("[grey]To (new)[/]", Val(p.IsNewDbSet, $"{p.NewServer}:{p.NewPort} / {p.NewDatabase}"));
        // The city is appended only when it is not empty, because defaults setup leaves CityName
        // as "" when the country has no cities.
        grid.AddRow("[grey]Defaults[/]", Val(p.AreDefaultsSet, $"user {p.FiscalAppUserName}, currency {p.BaseCurrencyName}, {p.CountryName}" + (p.CityName != "" ? $" / {p.CityName}" : "")));
        // Run times are stored in UTC and shown in local time, formatted like "05-Mar-2024 14:30".
        grid.AddRow("[grey]Last test run[/]", p.LastTestRunUtc.HasValue ? $"{p.LastTestRunUtc.Value.ToLocalTime():dd-MMM-yyyy HH:mm} " + (p.LastTestRunOk ? "[green]no errors[/]" : "[red]had errors[/]") : "[grey]never[/]");
        grid.AddRow("[grey]Last real run[/]", p.LastRealRunUtc.HasValue ? $"{p.LastRealRunUtc.Value.ToLocalTime():dd-MMM-yyyy HH:mm}" : "[grey]never[/]");
        AnsiConsole.Write(new Panel(grid).Header("Customer").Border(BoxBorder.Rounded).Expand());
        AnsiConsole.WriteLine();
    }

    /// <summary>Guided setup of the three connections and the defaults. Returns the profile, or
    /// null if the operator backs out of the first step.</summary>
    static async Task<MigrationProfile?> CreateProfileAsync()
    {
        ShowBanner();
        AnsiConsole.MarkupLine("[bold]New customer[/] — three short steps: old database, new database, defaults.\n");

        // Names are compared by their SafeFileName form, lowercased on both sides, so the
        // duplicate check applies to that derived form and not to the raw typed text.
        var existingNames = MigrationProfile.LoadAll().Select(p => MigrationProfile.SafeFileName(p.CustomerName).ToLowerInvariant()).ToHashSet();

        var name = AnsiConsole.Prompt(new TextPrompt<string>("Customer name (e.g. [grey]Harbor Supplies[/]):")
            .Validate(n => n.Trim() == "" ? ValidationResult.Error("Enter a name")
                          : existingNames.Contains(MigrationProfile.SafeFileName(n).ToLowerInvariant())
                                ? ValidationResult.Error("A customer with this name is already set up") : ValidationResult.Success()));
        // The name is trimmed before use; the validator has already rejected names that are empty
        // or only whitespace.
        var profile = new MigrationProfile { CustomerName = name.Trim() };

        // 1. The old desktop database.
        AnsiConsole.Write(new Rule("[bold]Step 1 of 3 — old Fiscal desktop database (SQL Server)[/]").LeftJustified());
        // Returning before the first Save means a customer abandoned at step 1 leaves nothing
        // stored.
        if (!await SetUpOldDbAsync(profile)) return null; // backed out — nothing saved
        profile.Save();

        // 2. The new company database.
        AnsiConsole.Write(new Rule("[bold]Step 2 of 3 — new FiscalApp company database (MySQL)[/]").LeftJustified());
        // Backing out here returns a profile already saved with step 1; what is still missing is
        // asked for later by EnsureReadyAsync.
        if (!await SetUpNewDbAsync(profile)) { return profile; }
        profile.Save();

        // 3. Defaults, read from the new company DB.
        AnsiConsole.Write(new Rule("[bold]Step 3 of 3 — defaults for migrated records[/]").LeftJustified());
        if (!await SetUpDefaultsAsync(profile)) { return profile; }
        profile.Save();

        AnsiConsole.MarkupLine($"\n[green]Customer saved.[/] Next: run [bold]Check status[/], then a [bold]Test run[/].");
        Pause();
        return profile;
    }

    /// <summary>Asks for the SQL Server instance, signs in, lists databases and companies. Leaves the
    /// connection fields of <paramref name="p"/> filled; returns false if the operator backs out.</summary>
    static async Task<bool> SetUpOldDbAsync(MigrationProfile p)
    {
        // On retry the loop starts again at the server prompt, and each earlier answer is offered
        // as the default.
        while (true)
        {
            p.OldServer = Ask(@"SQL Server name or IP (e.g. [grey].\SQLEXPRESS[/] or [grey]192.168.1.10\SQLEXPRESS[/]):", p.OldServer);
            // The SQL login option is listed first; the username and password are asked only for
            // that choice.
            p.OldWindowsAuth = Choose("How do you sign in to SQL Server?", new[] { false, true }, b => b ? "Windows authentication" : "SQL Server login (username & password)");
            if (!p.OldWindowsAuth)
            {
                p.OldUser = Ask("SQL user:", p.OldUser);
                AskPassword("SQL password:", p.OldPassword, v => p.OldPassword = v);
            }

            var dbs = await WithSpinner("Connecting to SQL Server...", () => OldDb.ListUserDatabasesAsync(p));
            // RetryOrCancel returning true restarts the loop; false makes the whole step report a
            // back-out.
            if (dbs.Error != null) { ShowError("Could not connect to SQL Server", dbs.Error + "\nCheck the server name, that SQL Server is running, and the user name/password."); if (RetryOrCancel()) continue; return false; }
            if (dbs.Value.Count == 0) { ShowError("No databases", "Connected, but this login cannot see any user databases."); if (RetryOrCancel()) continue; return false; }
            AnsiConsole.MarkupLine("[green]Connected.[/]");

            // OrderBy is stable, so this moves only the previously chosen database to the front
            // and keeps the rest in order. For example, A,B,C with B saved becomes B,A,C. The same
            // idea is used for companies, users, currencies, countries and cities.
            var databases = dbs.Value.OrderBy(d => d == p.OldDatabase ? 0 : 1).ToList();
            p.OldDatabase = Choose("Which database holds the customer's Fiscal data?", databases, d => d);

            var companies = await WithSpinner("Reading companies...", () => OldDb.ListCompaniesAsync(p));
            // A read error and an empty company list are both treated as the wrong kind of
            // database; the fixed message is used when there is no error text.
            if (companies.Error != null || companies.Value.Count == 0) { ShowError("Not a Fiscal desktop database", companies.Error ?? "This database has no companies in TblCompany."); if (RetryOrCancel()) continue; return false; }

            // With only one company, it is taken without asking.
            var picked = companies.Value.Count == 1 ? companies.Value[0]
                        : Choose("The old database has several companies. Which one?", companies.Value.OrderBy(c => c.Id == p.SourceCompanyId ? 0 : 1).ToList(), c => c.ToString());
            p.SourceCompanyId = (int)picked.Id;
            // A null company name is stored as "" so the profile strings stay non-null.
            p.SourceCompanyName = picked.Name ?? "";
            AnsiConsole.MarkupLine($"Company: [bold]{Markup.Escape(p.SourceCompanyName)}[/]\n");
            return true;
        }
    }

    /// <summary>Asks for the customer's FiscalApp company MySQL database. Returns false if backed out.</summary>
    static async Task<bool> SetUpNewDbAsync(MigrationProfile p)
    {
        AnsiConsole.MarkupLine("[grey]Use the company's own database — the one shown in the Admin portal for this company.\nRun [bold]Optimize Database[/] on the company in the Admin portal first, so all tables exist.[/]");
        while (true)
        {
            p.NewServer = Ask("MySQL server (e.g. [grey]db12345.public.databaseasp.net[/]):", p.NewServer);
            // A stored port of 0 means unset, so MySQL's usual port 3306 is offered instead.
            p.NewPort = AnsiConsole.Prompt(new TextPrompt<uint>("Port:").DefaultValue(p.NewPort == 0 ? (uint)3306 : p.NewPort));
            p.NewDatabase = Ask("Database name:", p.NewDatabase);
            // A blank user defaults to the database name just entered.
            p.NewUser = Ask("User:", p.NewUser == "" ? p.NewDatabase : p.NewUser);
            AskPassword("Password:", p.NewPassword, v => p.NewPassword = v);

            // The probe counts how many of the four FiscalApp tables exist in the connected
            // schema, ignoring letter case. A count below 4 means at least one is missing. For
            // example, finding 3 fails the check.
            var probe = await WithSpinner("Connecting to MySQL...", async () =>
            {
                await using var cn = new MySqlConnector.MySqlConnection(p.BuildNewConnectionString());
                await cn.OpenAsync();
                return await cn.ExecuteScalarAsync<long>(@"
                    SELECT COUNT(*) FROM information_schema.tables
                    WHERE table_schema = DATABASE()
                      AND LOWER(table_name) IN ('tblaccount', 'tblitem', 'tblclient', 'tblappuser')");
            });
            // On cancel the database name is cleared in memory before returning false.
            if (probe.Error != null) { ShowError("Could not connect to MySQL", probe.Error + "\nCheck server, port, database, user and password, and that this PC's internet/IP is allowed."); if (RetryOrCancel()) continue; p.NewDatabase = ""; return false; }
            if (probe.Value < 4) { ShowError("Not a FiscalApp company database", "Connected, but the FiscalApp tables are missing. Run Optimize Database for this company in the Admin portal, then try again."); if (RetryOrCancel()) continue; p.NewDatabase = ""; return false; }
            AnsiConsole.MarkupLine("[green]Connected — FiscalApp database found.[/]\n");
            return true;
        }
    }

    /// <summary>Picks the FiscalApp user, currency and country that migrated records are saved with, and
    /// the country's cities. Returns false if backed out or the setup is incomplete.</summary>
    static async Task<bool> SetUpDefaultsAsync(MigrationProfile p)
    {
        // One connection serves all three lookups, and they come back together as a tuple.
        var defaults = await WithSpinner("Reading users, currencies and countries...", async () =>
        {
            await using var cn = new MySqlConnector.MySqlConnection(p.BuildNewConnectionString());
            await cn.OpenAsync();
            // Active users are listed with masters first and shown as "Name <Email>".
            var users = (await cn.QueryAsync<NamedId>("SELECT Id, CONCAT(Name, ' <', Email, '>') AS Name FROM TblAppUser WHERE IsActive = 1 ORDER BY IsMaster DESC, Name")).ToList();
            var currencies = (await cn.QueryAsync<NamedId>("SELECT Id, CONCAT(Code, ' - ', Name) AS Name FROM TblCurrency WHERE IsActive = 1 ORDER BY Code")).ToList();
            var countries = (await cn.QueryAsync<NamedId>("SELECT Id, Name FROM TblCountries WHERE IsActive = 1 ORDER BY Name")).ToList();
            return (users, currencies, countries);
        });
        if (defaults.Error != null) { ShowError("Could not read the new database", defaults.Error); Pause(); return false; }
        var (users, currencies, countries) = defaults.Value;
        // If any of the three lists is empty, defaults cannot be chosen, so the step stops here.
        if (users.Count == 0 || currencies.Count == 0 || countries.Count == 0)
        {
            ShowError("Setup incomplete", "The new database needs at least one active user, currency and country. Finish the company setup in the Admin portal first.");
            Pause();
            return false;
        }

        var pickedUser = Choose("Migrated records are saved as created by which user?", users.OrderBy(u => u.Id == p.FiscalAppUserId ? 0 : 1).ToList(), u => u.Name ?? $"#{u.Id}", standout: true);
        var pickedCurrency = Choose("Currency for migrated customers/vendors:", currencies.OrderBy(c => c.Id == p.BaseCurrencyId ? 0 : 1).ToList(), c => c.Name ?? $"#{c.Id}", standout: true);
        var pickedCountry = Choose("Country for migrated customers/vendors:", countries.OrderBy(c => c.Id == p.CountryId ? 0 : 1).ToList(), c => c.Name ?? $"#{c.Id}", standout: true);
        // Ids are cast to int and the display names are kept so ShowProfile can show them; a null
        // name becomes "".
        p.FiscalAppUserId = (int)pickedUser.Id; p.FiscalAppUserName = pickedUser.Name ?? "";
        p.BaseCurrencyId = (int)pickedCurrency.Id; p.BaseCurrencyName = pickedCurrency.Name ?? "";
        p.CountryId = (int)pickedCountry.Id; p.CountryName = pickedCountry.Name ?? "";

        // Cities follow the chosen country (optional).
        var citiesRes = await WithSpinner("Reading cities...", async () =>
        {
            await using var cn = new MySqlConnector.MySqlConnection(p.BuildNewConnectionString());
            await cn.OpenAsync();
            return (await cn.QueryAsync<NamedId>("SELECT Id, Name FROM TblCities WHERE CountryId = @CountryId ORDER BY Name", new { p.CountryId })).ToList();
        });
        // A read error and an empty city list are handled the same way: the city is reset to 0 and
        // "" and the step still succeeds, without showing the error.
        if (citiesRes.Error == null && citiesRes.Value.Count > 0)
        {
            var city = Choose("City for migrated customers/vendors:", citiesRes.Value.OrderBy(c => c.Id == p.CityId ? 0 : 1).ToList(), c => c.Name ?? $"#{c.Id}", standout: true);
            p.CityId = (int)city.Id; p.CityName = city.Name ?? "";
        }
        else { AnsiConsole.MarkupLine("[yellow]No cities found for this country — city left empty.[/]"); p.CityId = 0; p.CityName = ""; }

        AnsiConsole.MarkupLine("[green]Defaults saved.[/]\n");
        return true;
    }

    /// <summary>Ensures the profile has saved database connections (asks only for the missing ones) and
    /// that passwords are in memory for this session. Returns false if anything is missing and the
    /// operator backs out.</summary>
    static async Task<bool> EnsureReadyAsync(MigrationProfile p)
    {
        // Connections come first, then passwords, then defaults, because reading defaults needs a
        // working new-database connection, including its password.
        if (!p.IsOldDbSet)
        {
            AnsiConsole.MarkupLine("[yellow]The old database is not set up yet.[/]");
            if (!await SetUpOldDbAsync(p)) return false;
            p.Save();
        }
        if (!p.IsNewDbSet)
        {
            AnsiConsole.MarkupLine("[yellow]The new database is not set up yet.[/]");
            if (!await SetUpNewDbAsync(p)) return false;
            p.Save();
        }
        // The old password is needed only for SQL logins; an empty string means it is not yet
        // known in this session.
        if (!p.OldWindowsAuth && p.OldPassword == "")
        {
            AskPassword($"SQL password for {Markup.Escape(p.OldUser)} on {Markup.Escape(p.OldServer)}:", "", v => p.OldPassword = v);
            p.Save();
        }
        // As shown, EnsureNewPasswordAsync always returns true, so this line does not end the
        // check early.
        if (!await EnsureNewPasswordAsync(p)) return false;
        if (!p.AreDefaultsSet)
        {
            AnsiConsole.MarkupLine("[yellow]Defaults are not set up yet.[/]");
            if (!await SetUpDefaultsAsync(p)) return false;
            p.Save();
        }
        return true;
    }

    /// <summary>Asks for the new database password if this session doesn't have it yet.</summary>
    static Task<bool> EnsureNewPasswordAsync(MigrationProfile p)
    {
        // An empty password triggers the prompt; Save is called afterwards, as in the other
        // branches.
        if (p.NewPassword == "")
        {
            AskPassword($"MySQL password for {Markup.Escape(p.NewUser)} on {Markup.Escape(p.NewServer)}:", "", v => p.NewPassword = v);
            p.Save();
        }
        return Task.FromResult(true);
    }
}
