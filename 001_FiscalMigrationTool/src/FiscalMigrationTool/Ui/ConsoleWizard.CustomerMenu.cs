using FiscalMigrationTool.Config;
using Spectre.Console;

namespace FiscalMigrationTool.Ui;

/// <summary>
/// The friendly screen shown when the tool is run with no options. One set of connection settings (the
/// server, the login and the databases) is remembered per customer, so it only has to be entered once;
/// the menu asks which customer this is and then offers "status", "test run" and "go". For someone who
/// just double-clicks the program there is nothing to type.
/// </summary>
public static partial class ConsoleWizard
{
    /// <summary>What to do when settings are already saved for a customer that is not the one being worked on.</summary>
    private enum ExistingChoice { Keep, Replace, Cancel }

    /// <summary>Runs the wizard until Back is chosen or this customer is removed from the list.</summary>
    public static async Task CustomerMenuAsync(MigrationProfile profile)
    {
        // Any exception from an action is shown and the menu comes back. Only Back or removing the
        // customer leaves the loop.
        while (true)
        {
            try
            {
                ShowBanner();
                ShowProfile(profile);
                // The switch below matches these exact texts, so a label changed here must be
                // changed in its case as well.
                var choice = Choose("What do you want to do?", new[]
                    {
                        "Check status (what is in each database)", "Test run — checks everything, saves nothing",
                        "Migrate for real", "Customer and vendor opening balances (from old closing balances)",
                        "General account opening balances (from old closing balances)",
                        "Opening stock (from old closing stock of items)",
                        "Change old database (SQL Server)", "Change new database (MySQL)",
                        "Change default user / currency / country / city", "Open reports folder",
                        "Remove this customer from the list", "Back"
                    }, c => c, false);

                switch (choice)
                {
                    case "Check status (what is in each database)":
                        // Every action that reads a database first needs EnsureReadyAsync to
                        // return true; otherwise nothing runs.
                        if (await EnsureReadyAsync(profile)) { await ShowStatusAsync(profile); Pause(); }
                        break;
                    case "Test run — checks everything, saves nothing":
                        if (await EnsureReadyAsync(profile)) await RunMigrationAsync(profile, dryRun: true);
                        break;
                    case "Migrate for real":
                        if (await EnsureReadyAsync(profile)) await RunMigrationAsync(profile, dryRun: false);
                        break;
                    case "Customer and vendor opening balances (from old closing balances)":
                        if (await EnsureReadyAsync(profile)) await OpeningBalancesAsync(profile);
                        break;
                    case "General account opening balances (from old closing balances)":
                        if (await EnsureReadyAsync(profile)) await AccountBalancesAsync(profile);
                        break;
                    case "Opening stock (from old closing stock of items)":
                        if (await EnsureReadyAsync(profile)) await OpeningStockAsync(profile);
                        break;
                    case "Change old database (SQL Server)":
                        if (await SetUpOldDbAsync(profile)) profile.Save();
                        break;
                    case "Change new database (MySQL)":
                        // && stops at the first failing step. The defaults are not asked if the
                        // database setup fails, and the profile is saved only when both succeed.
                        if (await SetUpNewDbAsync(profile) && await SetUpDefaultsAsync(profile)) profile.Save();
                        break;
                    case "Change default user / currency / country / city":
                        if (await EnsureNewPasswordAsync(profile) && await SetUpDefaultsAsync(profile)) profile.Save();
                        break;
                    case "Open reports folder":
                        Directory.CreateDirectory(AppFolder("reports"));
                        // The screen is held only when the folder could not be opened.
                        if (!OpenInShell(AppFolder("reports"))) Pause();
                        break;
                    case "Remove this customer from the list":
                        if (AnsiConsole.Confirm($"Remove [yellow]{Markup.Escape(profile.CustomerName)}[/] from this list? (Only the saved " +
                                                "settings on this PC are removed — no database is touched.)", false))
                        {
                            // The profile is gone after this, so the menu returns instead of
                            // looping on it.
                            profile.Delete();
                            return;
                        }
                        break;
                    case "Back":
                        return;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                ShowError("Something went wrong", ex.Message);
                Pause();
            }
        }
    }
}
