/*
 * Checks that DbConnectionSecurity.Secure raises a test-database connection string to SslMode
 * Required and that the connection then negotiates a TLS cipher. It also checks that a VerifyFull
 * mode already in the string is kept.
 */
using FiscalApp.Lib.MySqlLib;
using MySqlConnector;
using Xunit;

namespace FiscalApp.Tests.Database
{
    public class DbConnectionSecurityTests
    {
        [Fact]
        public void A_library_connection_is_raised_to_SslMode_Required_and_runs_over_TLS()
        {
            var secured = DbConnectionSecurity.Secure(TestDb.ConnectionString());
            Assert.Equal(MySqlSslMode.Required, new MySqlConnectionStringBuilder(secured).SslMode);

            using var cn = new MySqlConnection(secured);
            cn.Open();
            // Ssl_cipher is empty on an unencrypted session, so a non-empty Value column shows
            // that the session runs over TLS.
            using var cmd = new MySqlCommand("SHOW SESSION STATUS LIKE 'Ssl_cipher'", cn);
            using var rd = cmd.ExecuteReader();
            Assert.True(rd.Read());
            Assert.False(string.IsNullOrEmpty(rd.GetString(1)));
        }

        [Fact]
        public void A_stronger_mode_is_never_lowered()
        {
            var cs = TestDb.ConnectionString() + ";SslMode=VerifyFull";
            Assert.Equal(MySqlSslMode.VerifyFull, new MySqlConnectionStringBuilder(DbConnectionSecurity.Secure(cs)).SslMode);
        }
    }
}
