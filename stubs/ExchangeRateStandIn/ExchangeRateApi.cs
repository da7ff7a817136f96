// Stand-in for open.er-api.com, the exchange-rate API that FiscalApp.Lib's ExchangeRateService calls
// (GET https://open.er-api.com/v6/latest/{CODE}, of whose answer it reads only "rates"). No outside network
// can be had here, so this answers that path over HTTPS on 127.0.0.1, from a small fixed table of rates, with a
// self-signed certificate for open.er-api.com. The service's URL is absolute and has no setting, so a host points
// it here through the HttpClient it hands the service: CreateClient() connects open.er-api.com to this endpoint
// and trusts this endpoint's certificate only.
using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using StandIns;

namespace ExchangeRateStandIn
{
    public sealed class ExchangeRateApi : IAsyncDisposable
    {
        public const string HostName = "open.er-api.com";

        // units of each currency for one US dollar
        private static readonly Dictionary<string, decimal> PerUsd = new()
        {
            ["USD"] = 1m, ["AED"] = 3.6725m, ["SAR"] = 3.75m, ["QAR"] = 3.64m, ["OMR"] = 0.3845m, ["KWD"] = 0.3075m,
            ["BHD"] = 0.376m, ["EUR"] = 0.92m, ["GBP"] = 0.79m, ["INR"] = 83.25m
        };

        private readonly WebApplication _app;

        private ExchangeRateApi(WebApplication app, X509Certificate2 certificate, int port)
        {
            _app = app;
            Certificate = certificate;
            Port = port;
        }

        public X509Certificate2 Certificate { get; }
        public int Port { get; }
        // the paths asked for, in order
        public ConcurrentQueue<string> Requests { get; } = new();

        /// <summary>Starts listening on 127.0.0.1 (port 0 = any free port).</summary>
        public static async Task<ExchangeRateApi> StartAsync(int port = 0)
        {
            var certificate = StandInHost.CreateCertificate(HostName, new[] { HostName });
            var app = StandInHost.Build(certificate, port);
            ExchangeRateApi? api = null;

            // the real API answers an unknown base currency with 404 and "unsupported-code"
            app.MapGet("/v6/latest/{code}", (HttpContext context, string code) =>
            {
                api!.Requests.Enqueue(context.Request.Path);
                code = code.ToUpperInvariant();
                if (!PerUsd.TryGetValue(code, out var basePerUsd))
                    return Results.Json(new Dictionary<string, string> { ["result"] = "error", ["error-type"] = "unsupported-code" }, statusCode: 404);
                var rates = PerUsd.ToDictionary(r => r.Key, r => Math.Round(r.Value / basePerUsd, 6));
                return Results.Json(new Dictionary<string, object> { ["result"] = "success", ["base_code"] = code, ["rates"] = rates });
            });

            api = new ExchangeRateApi(app, certificate, await StandInHost.StartAsync(app));
            return api;
        }

        /// <summary>An HttpClient for ExchangeRateService whose connections to open.er-api.com reach this endpoint.</summary>
        public HttpClient CreateClient() => new(StandInHost.CreateHandler(Certificate, Port,
            endpoint => string.Equals(endpoint.Host, HostName, StringComparison.OrdinalIgnoreCase) ? null : $"Only {HostName} is served here."));

        public async ValueTask DisposeAsync()
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
        }
    }

    internal static class Program
    {
        /// <summary>Usage: ExchangeRateStandIn [port]; the port also comes from EXCHANGERATE_STANDIN_PORT (default 8443).</summary>
        private static async Task Main(string[] args)
        {
            var port = int.Parse(args.FirstOrDefault() ?? Environment.GetEnvironmentVariable("EXCHANGERATE_STANDIN_PORT") ?? "8443");
            await using var api = await ExchangeRateApi.StartAsync(port);
            Console.WriteLine($"Exchange-rate stand-in for {ExchangeRateApi.HostName} on https://127.0.0.1:{api.Port}/v6/latest/{{CODE}}; certificate {api.Certificate.GetCertHashString()}");
            await Task.Delay(Timeout.Infinite);
        }
    }
}
