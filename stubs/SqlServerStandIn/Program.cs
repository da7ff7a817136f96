// Stand-in for Microsoft SQL Server: the old application's database server, reached by the migration tool
// through Microsoft.Data.SqlClient. Listens for TDS on 127.0.0.1 and hands each query to MariaDB.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SqlServerStandIn
{
    internal static class Program
    {
        /// <summary>
        /// Usage: SqlServerStandIn [port]. The port also comes from SQLSERVER_STANDIN_PORT (default 14330).
        /// MariaDB is reached at SQLSERVER_STANDIN_MARIADB_HOST / _PORT (default 127.0.0.1:3306) with the
        /// SQL login's own user name and password.
        /// </summary>
        private static async Task Main(string[] args)
        {
            var port = int.Parse(args.FirstOrDefault() ?? Environment.GetEnvironmentVariable("SQLSERVER_STANDIN_PORT") ?? "14330");
            var mariaHost = Environment.GetEnvironmentVariable("SQLSERVER_STANDIN_MARIADB_HOST") ?? "127.0.0.1";
            var mariaPort = uint.Parse(Environment.GetEnvironmentVariable("SQLSERVER_STANDIN_MARIADB_PORT") ?? "3306");
            var certificate = CreateCertificate();

            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{port}; queries go to MariaDB at {mariaHost}:{mariaPort}");

            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(async () =>
                {
                    using (client)
                    {
                        try
                        {
                            await new TdsSession(client.GetStream(), certificate, mariaHost, mariaPort).RunAsync();
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"Connection closed: {ex.GetType().Name}: {ex.Message}");
                        }
                    }
                });
            }
        }

        /// <summary>A self-signed certificate for the TLS that SqlClient negotiates inside PRELOGIN.</summary>
        private static X509Certificate2 CreateCertificate()
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
        }
    }
}
