// Stand-in for the map hosts that FiscalApp.Lib's GeoLinkResolver follows a pasted location link on (maps.app.goo.gl,
// goo.gl and www.google.com), over HTTPS on 127.0.0.1 as no outside network can be had here. Its caller shares a link
// with a PUT to the link's address (JSON target, name, latitude, longitude); the link then redirects to its target, the
// target is a maps page whose text carries the place's coordinates, and anything else is 404. The resolver only calls
// allow-listed hosts on the default port, so a host points its "geo-link" client here: ClientFactory() connects those
// host names to this endpoint, trusts this endpoint's certificate only and leaves redirects to the resolver, hop by hop.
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

        // a shared link: where it redirects, and the place its target shows
        public sealed record Link(string Target, string Name, double Latitude, double Longitude);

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
        // host + path and query of each shared link -> the link
        private readonly ConcurrentDictionary<string, Link> _links = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Starts listening on 127.0.0.1 (port 0 = any free port).</summary>
        public static async Task<MapHosts> StartAsync(int port = 0)
        {
            var certificate = StandInHost.CreateCertificate(HostNames[0], HostNames);
            var app = StandInHost.Build(certificate, port);
            MapHosts? hosts = null;

            string Key(HttpRequest r) => r.Host.Host + r.Path + r.QueryString;
            // Only this stub lets a caller create a link with a PUT. The public map hosts accept
            // no such request, so a link must be shared here before a client can follow it.
            app.MapPut("/{**path}", (HttpContext context, Link link) => hosts!._links[Key(context.Request)] = link);
            app.MapGet("/{**path}", (HttpContext context) =>
            {
                var key = Key(context.Request);
                hosts!.Requests.Enqueue(key);
                if (hosts._links.TryGetValue(key, out var link))
                    return Results.Redirect(link.Target);
                var place = hosts._links.Values.FirstOrDefault(l => string.Equals(l.Target, "https://" + key, StringComparison.OrdinalIgnoreCase));
                return place == null ? Results.NotFound() : Results.Content(FormattableString.Invariant(
                    $"<script>window.APP_OPTIONS=[\"/maps/place/{Uri.EscapeDataString(place.Name)}/data=!3d{place.Latitude}!4d{place.Longitude}\"];</script>"), "text/html; charset=utf-8");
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
