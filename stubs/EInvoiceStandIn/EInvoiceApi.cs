// Stand-in for the e-invoicing parties FiscalApp.Lib talks to over HTTPS, none of which can be reached from here:
// - the ZATCA EGS gateway of KsaPhase2Provider (EgsGateway.cs); the tenant's EInvoiceGatewayUrl points at it;
// - the UAE accredited service providers (ASPs) of the UAE Peppol connectors, ClearTax (ClearTaxAsp.cs) and Zalraro
//   (ZalraroAsp.cs), and the Peppol network they deliver to (PeppolNetwork.cs).
// One Kestrel HTTPS endpoint on 127.0.0.1 serves all of them, with a self-signed certificate for the ASPs' hosts and
// 127.0.0.1. The connectors' partner route uses the ASPs' fixed https addresses, so a host points it here through the
// HttpClient it hands the connectors: Clients (an IHttpClientFactory) connects those hosts and 127.0.0.1 to this
// endpoint and trusts its certificate only. A platform partner ASP's base URL, and the EGS gateway URL, are BaseUrl.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using StandIns;

namespace EInvoiceStandIn
{
    public sealed class EInvoiceApi : IAsyncDisposable
    {
        // the ASP hosts built into the connectors (sandbox and production)
        public static readonly string[] HostNames =
        {
            "sandbox-uae.zalrarotax.com", "uae.zalrarotax.com", "api-sandbox.mea.cleartax.com", "api.mea.cleartax.com"
        };

        private readonly WebApplication _app;

        private EInvoiceApi(WebApplication app, X509Certificate2 certificate, int port, EgsGateway egs, ClearTaxAsp clearTax,
            ZalraroAsp zalraro, PeppolNetwork network, ConcurrentQueue<string> requests)
        {
            _app = app;
            Certificate = certificate;
            Port = port;
            Egs = egs;
            ClearTax = clearTax;
            Zalraro = zalraro;
            Network = network;
            Requests = requests;
            Clients = new ClientFactory(CreateHandler());
        }

        public X509Certificate2 Certificate { get; }
        public int Port { get; }
        public string BaseUrl => $"https://127.0.0.1:{Port}/";
        public EgsGateway Egs { get; }
        public ClearTaxAsp ClearTax { get; }
        public ZalraroAsp Zalraro { get; }
        public PeppolNetwork Network { get; }
        // "METHOD host/path?query" of each request, in order
        public ConcurrentQueue<string> Requests { get; }
        /// <summary>The host's IHttpClientFactory for the gateway and the ASPs: every named client reaches this endpoint.</summary>
        public IHttpClientFactory Clients { get; }

        /// <summary>Starts listening on 127.0.0.1 (port 0 = any free port).</summary>
        public static async Task<EInvoiceApi> StartAsync(int port = 0)
        {
            var certificate = StandInHost.CreateCertificate("e-invoicing stand-in", HostNames.Append("localhost"), IPAddress.Loopback);
            var app = StandInHost.Build(certificate, port);

            var requests = new ConcurrentQueue<string>();
            app.Use(async (context, next) =>
            {
                requests.Enqueue($"{context.Request.Method} {context.Request.Host.Host}{context.Request.Path}{context.Request.QueryString}");
                await next();
            });
            var network = new PeppolNetwork();
            var egs = new EgsGateway();
            var clearTax = new ClearTaxAsp(network);
            var zalraro = new ZalraroAsp(network);
            egs.Map(app);
            clearTax.Map(app);
            zalraro.Map(app);

            return new EInvoiceApi(app, certificate, await StandInHost.StartAsync(app), egs, clearTax, zalraro, network, requests);
        }

        private SocketsHttpHandler CreateHandler() => StandInHost.CreateHandler(Certificate, Port, endpoint =>
        {
            var ours = HostNames.Contains(endpoint.Host, StringComparer.OrdinalIgnoreCase)
                       || (endpoint.Host is "127.0.0.1" or "localhost" && endpoint.Port == Port);
            return ours ? null : $"{endpoint.Host}:{endpoint.Port} is not served here.";
        });

        private sealed class ClientFactory(HttpMessageHandler handler) : IHttpClientFactory
        {
            public HttpClient CreateClient(string name) => new(handler, disposeHandler: false);
        }

        public async ValueTask DisposeAsync()
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
        }
    }

    // What a stand-in run on its own starts with: the EGS devices onboarded, the ASPs' API accounts, the Peppol
    // participants the network can deliver to.
    internal sealed class Seed
    {
        public List<EgsDevice> Devices { get; set; } = new();
        public List<ClearTaxAccount> ClearTaxAccounts { get; set; } = new();
        public List<ZalraroPartner> ZalraroPartners { get; set; } = new();
        public List<string> Participants { get; set; } = new();
    }

    internal static class Program
    {
        /// <summary>
        /// Usage: EInvoiceStandIn [port] [seed.json]; the port also comes from EINVOICE_STANDIN_PORT (default 8445). The seed
        /// file holds { "Devices": [...], "ClearTaxAccounts": [...], "ZalraroPartners": [...], "Participants": [...] }.
        /// </summary>
        private static async Task Main(string[] args)
        {
            var port = int.Parse(args.FirstOrDefault() ?? Environment.GetEnvironmentVariable("EINVOICE_STANDIN_PORT") ?? "8445");
            await using var api = await EInvoiceApi.StartAsync(port);
            if (args.Length > 1)
            {
                var seed = JsonSerializer.Deserialize<Seed>(await File.ReadAllTextAsync(args[1]), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
                seed.Devices.ForEach(api.Egs.AddDevice);
                seed.ClearTaxAccounts.ForEach(a => api.ClearTax.AddAccount(a.ClientSecret, a.Trns.ToArray()));
                seed.ZalraroPartners.ForEach(p => api.Zalraro.AddPartner(p.ClientId, p.ClientSecret));
                seed.Participants.ForEach(api.Network.Register);
            }
            Console.WriteLine($"E-invoicing stand-in on {api.BaseUrl} (EGS gateway, ClearTax, Zalraro); certificate {api.Certificate.GetCertHashString()}");
            await Task.Delay(Timeout.Infinite);
        }
    }
}
