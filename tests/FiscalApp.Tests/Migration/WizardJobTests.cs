/*
 * Covers two wizard jobs that need no database. One saves, lists and deletes customer profiles
 * while keeping passwords out of the saved JSON. The other opens the reports folder when no
 * desktop shell is available.
 */
using FiscalMigrationTool.Config;
using FiscalMigrationTool.Ui;
using Spectre.Console;
using Xunit;

namespace FiscalApp.Tests.Migration
{
    // The wizard's jobs that need no database: the profile store behind the main menu, and the reports folder.
    public class WizardJobTests
    {
        [Fact]
        public void A_profile_is_saved_beside_the_binary_with_protected_passwords_listed_and_removed()
        {
            // The random suffix keeps the name unique, so the Single lookup below finds this
            // profile only.
            var p = new MigrationProfile { CustomerName = "Harbor Supplies " + Guid.NewGuid().ToString("N")[..8], OldServer = "127.0.0.1,14330" };
            p.OldPassword = "Old#Secret1";
            p.NewPassword = "New#Secret2";
            p.Save();

            Assert.StartsWith(Path.Combine(AppContext.BaseDirectory, "profiles"), p.FilePath);
            var json = File.ReadAllText(p.FilePath);
            Assert.DoesNotContain("Old#Secret1", json);
            Assert.DoesNotContain("New#Secret2", json);
            var loaded = MigrationProfile.LoadAll().Single(x => x.CustomerName == p.CustomerName);
            // After loading, both passwords come back as set, so what the file holds can be turned
            // back into them.
            Assert.Equal(("Old#Secret1", "New#Secret2"), (loaded.OldPassword, loaded.NewPassword));

            loaded.Delete();
            Assert.DoesNotContain(MigrationProfile.LoadAll(), x => x.CustomerName == p.CustomerName);
        }

        [Fact]
        public void Opening_the_reports_folder_without_a_desktop_shows_the_tools_error_panel()
        {
            var output = new StringWriter();
            // Console output goes to a writer with ANSI off, so the panel text can be searched as
            // plain text.
            AnsiConsole.Console = AnsiConsole.Create(new AnsiConsoleSettings { Out = new AnsiConsoleOutput(output), Ansi = AnsiSupport.No });
            var reports = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "reports")).FullName;

            // With nothing to open the folder, the call returns false and prints the panel instead
            // of throwing.
            Assert.False(ConsoleWizard.OpenInShell(reports));
            Assert.Contains("Could not open", output.ToString());
        }
    }
}
