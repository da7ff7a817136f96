// Stand-in for the map hosts that FiscalApp.Lib's GeoLinkResolver follows a pasted location link on (maps.app.goo.gl,
// goo.gl and www.google.com). No outside network can be had here, so this answers over HTTPS on 127.0.0.1 from a
// small fixed table of shared links, the way those hosts do: a short link redirects to a maps page whose address or
// page text carries the coordinates. The resolver only calls allow-listed hosts on the default port, so a host points
// it here through the "geo-link" client its IHttpClientFactory hands out: ClientFactory() connects those host names to
// this endpoint, trusts this endpoint's certificate only and leaves redirects to the resolver, hop by hop.
using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using StandIns;

namespace MapLinkStandIn
{
    public sealed class MapHosts : IAsyncDisposable
    {
        public static readonly string[] HostNames = { "maps.app.goo.gl", "goo.gl", "www.google.com" };

        // host + path and query -> a redirect (Location) or a page (html)
        private static readonly Dictionary<string, (string? Location, string? Html)> Links = new(StringComparer.OrdinalIgnoreCase)
        {
            ["maps.app.goo.gl/DubaiMall"] = ("https://www.google.com/maps/place/The+Dubai+Mall/@25.1975,55.2796,17z/data=!3m1!4b1!4m6!3m5!8m2!3d25.1975!4d55.2796", null),
            ["goo.gl/maps/GoldSouk"] = ("https://maps.app.goo.gl/GoldSouk", null),
            ["maps.app.goo.gl/GoldSouk"] = ("https://www.google.com/maps?cid=8461263185270434816", null),
            ["www.google.com/maps?cid=8461263185270434816"] = (null,
                "<html><head><meta content=\"Gold Souk, Deira, Dubai\" property=\"og:title\"></head><body><script>" +
                "window.APP_OPTIONS=[\"/maps/place/Gold+Souk/data=!4m2!3m1!1s0x3e5f5d1!8m2!3d25.2697!4d55.2973\"];</script></body></html>"),
        };

        private readonly WebApplication _app;

        private MapHosts(WebApplication app, X509Certificate2 certificate, int port)
        {
            _app = app;
            Certificate = certificate;
            Port = port;
        }

        public X509Certificate2 Certificate { get; }
        public int Port { get; }
        // host + path and query of each request, in order
        public ConcurrentQueue<string> Requests { get; } = new();

        /// <summary>Starts listening on 127.0.0.1 (port 0 = any free port).</summary>
        public static async Task<MapHosts> StartAsync(int port = 0)
        {
            var certificate = StandInHost.CreateCertificate(HostNames[0], HostNames);
            var app = StandInHost.Build(certificate, port);
            MapHosts? hosts = null;

            app.MapGet("/{**path}", (HttpContext context) =>
            {
                var key = context.Request.Host.Host + context.Request.Path + context.Request.QueryString;
                hosts!.Requests.Enqueue(key);
                if (!Links.TryGetValue(key, out var link))
                    return Results.NotFound();
                return link.Location != null ? Results.Redirect(link.Location) : Results.Content(link.Html, "text/html; charset=utf-8");
            });

            hosts = new MapHosts(app, certificate, await StandInHost.StartAsync(app));
            return hosts;
        }

        /// <summary>An HttpClient whose connections to the map hosts reach this endpoint; redirects are not followed.</summary>
        public HttpClient CreateClient()
        {
            var handler = StandInHost.CreateHandler(Certificate, Port,
                endpoint => HostNames.Contains(endpoint.Host, StringComparer.OrdinalIgnoreCase) ? null : $"Only {string.Join(", ", HostNames)} are served here.");
            handler.AllowAutoRedirect = false;
            return new HttpClient(handler);
        }

        /// <summary>The factory a host hands GeoLinkResolver: every named client is one of CreateClient's.</summary>
        public IHttpClientFactory ClientFactory() => new Factory(this);

        public async ValueTask DisposeAsync()
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
        }

        private sealed class Factory : IHttpClientFactory
        {
            private readonly MapHosts _hosts;
            public Factory(MapHosts hosts) => _hosts = hosts;
            public HttpClient CreateClient(string name) => _hosts.CreateClient();
        }
    }

    internal static class Program
    {
        /// <summary>Usage: MapLinkStandIn [port]; the port also comes from MAPLINK_STANDIN_PORT (default 8444).</summary>
        private static async Task Main(string[] args)
        {
            var port = int.Parse(args.FirstOrDefault() ?? Environment.GetEnvironmentVariable("MAPLINK_STANDIN_PORT") ?? "8444");
            await using var hosts = await MapHosts.StartAsync(port);
            Console.WriteLine($"Map-link stand-in for {string.Join(", ", MapHosts.HostNames)} on https://127.0.0.1:{hosts.Port}/; certificate {hosts.Certificate.GetCertHashString()}");
            await Task.Delay(Timeout.Infinite);
        }
    }
}
