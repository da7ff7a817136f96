// The shared hosting part of the HTTP stand-ins (ExchangeRateStandIn, MapLinkStandIn, EInvoiceStandIn), compiled into
// each of them: a self-signed certificate for the hosts a stand-in answers for, Kestrel over HTTPS on 127.0.0.1, and
// the handler of the HttpClients a host hands FiscalApp.Lib, which connects the hosts served to that endpoint and
// trusts its certificate only.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace StandIns
{
    internal static class StandInHost
    {
        public static X509Certificate2 CreateCertificate(string commonName, IEnumerable<string> dnsNames, params IPAddress[] ipAddresses)
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=" + commonName, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            foreach (var host in dnsNames)
                names.AddDnsName(host);
            foreach (var address in ipAddresses)
                names.AddIpAddress(address);
            request.CertificateExtensions.Add(names.Build());
            using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pkcs12), null);
        }

        /// <summary>An app that will listen on 127.0.0.1 (port 0 = any free port) over HTTPS with this certificate.</summary>
        public static WebApplication Build(X509Certificate2 certificate, int port)
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, o => o.UseHttps(certificate)));
            return builder.Build();
        }

        /// <summary>Starts the app; returns the port it listens on.</summary>
        public static async Task<int> StartAsync(WebApplication app)
        {
            await app.StartAsync();
            var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
            return new Uri(address).Port;
        }

        /// <summary>
        /// A handler whose connections reach 127.0.0.1:port and trust that certificate only; refusal says why an endpoint
        /// is not served here, or null when it is.
        /// </summary>
        public static SocketsHttpHandler CreateHandler(X509Certificate2 certificate, int port, Func<DnsEndPoint, string?> refusal) => new()
        {
            ConnectCallback = async (context, cancellationToken) =>
            {
                var refused = refusal(context.DnsEndPoint);
                if (refused != null)
                    throw new HttpRequestException(refused);
                var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                try
                {
                    await socket.ConnectAsync(IPAddress.Loopback, port, cancellationToken);
                    return new NetworkStream(socket, ownsSocket: true);
                }
                catch
                {
                    socket.Dispose();
                    throw;
                }
            },
            SslOptions = new SslClientAuthenticationOptions
            {
                RemoteCertificateValidationCallback = (_, presented, _, _) => presented?.GetCertHashString() == certificate.GetCertHashString()
            }
        };
    }
}
