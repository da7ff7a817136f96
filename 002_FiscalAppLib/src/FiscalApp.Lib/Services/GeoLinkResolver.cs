/*
 * Reads coordinates straight from the pasted text when it can. Otherwise it takes the first http
 * or https URL in the text and walks the redirect chain one request at a time. At each hop the
 * current URL must pass the allow-list; the URL, then any redirect target, then a truncated
 * response body are tried as coordinate sources. A refused host, error status or exhausted chain
 * gives null, while network exceptions and cancellation reach the caller.
 */
using System.Text.RegularExpressions;
using FiscalApp.Lib.Helpers;

namespace FiscalApp.Lib.Services;

/// <summary>
/// Resolves a pasted location string into coordinates. Any input inside the app
/// may flow into the outbound HTTP client, so it is only ever used to follow
/// location short-links from an explicit allow-list of map hosts, and callers
/// must treat the result (and any failure) gracefully.
/// </summary>
public class GeoLinkResolver : IGeoLinkResolver
{
    /// <summary>Named client used for the lookups; redirects are followed here, hop by hop.</summary>
    public const string HttpClientName = "geo-link";

    /// <summary>
    /// Caps the loop at nine requests: the first URL plus up to eight redirects.
    /// </summary>
    private const int MaxRedirects = 8;
    private const int MaxBodyChars = 300_000;

    private static readonly Regex UrlPattern = new(
        @"https?://[^\s""'<>]+", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Matches hosts such as google.com, google.de and maps.google.co.uk; the start or dot anchor
    /// rejects hosts like notgoogle.com.
    /// </summary>
    private static readonly Regex GoogleHost = new(
        @"(^|\.)google\.[a-z]{2,3}(\.[a-z]{2})?$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly string[] AllowedDomains =
    {
        "goo.gl", "g.co",
        "google.com",
        "maps.apple.com", "maps.apple",
        "openstreetmap.org", "osm.org",
        "waze.com", "here.com"
    };

    private readonly IHttpClientFactory _httpClientFactory;

    public GeoLinkResolver(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
    }

    public async Task<(double Latitude, double Longitude)?> ResolveAsync(string? text, CancellationToken cancellationToken = default)
    {
        var direct = GeoLocationParser.TryParse(text);
        if (direct is not null)
            return direct;

        var match = UrlPattern.Match(text ?? "");
        if (!match.Success || !Uri.TryCreate(match.Value.TrimEnd('.', ',', ')'), UriKind.Absolute, out var uri))
            return null;

        var client = _httpClientFactory.CreateClient(HttpClientName);
        for (var hop = 0; hop <= MaxRedirects; hop++)
        {
            if (!IsAllowed(uri))
                return null;

            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            request.Headers.UserAgent.ParseAdd("Mozilla/5.0 (FiscalApp location lookup)");

            // Only the headers are awaited, so redirect hops never download their bodies.
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);

            var fromUrl = GeoLocationParser.TryParse(uri.ToString());
            if (fromUrl is not null)
                return fromUrl;

            if (IsRedirect(response.StatusCode) && response.Headers.Location is { } location)
            {
                // A relative Location is resolved against the current URL and is checked against
                // the allow-list on the next pass.
                var next = location.IsAbsoluteUri ? location : new Uri(uri, location);
                var atRedirect = GeoLocationParser.TryParse(next.ToString());
                if (atRedirect is not null)
                    return atRedirect;

                uri = next;
                continue;
            }

            if (!response.IsSuccessStatusCode)
                return null;

            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            // Only the first 300,000 characters are searched for coordinates.
            if (body.Length > MaxBodyChars)
                body = body[..MaxBodyChars];

            return GeoLocationParser.TryParse(body);
        }

        return null;
    }

    private static bool IsRedirect(System.Net.HttpStatusCode code)
    {
        var value = (int)code;
        return value is >= 300 and < 400;
    }

    private static bool IsAllowed(Uri uri)
    {
        if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
            return false;
        // Non-default ports are refused, so only port 80 for http and 443 for https can be
        // reached.
        if (!uri.IsDefaultPort)
            return false;

        var host = uri.IdnHost.ToLowerInvariant();
        // Suffix checks require a dot boundary, so sub.waze.com passes but otherwaze.com does not.
        return GoogleHost.IsMatch(host) || AllowedDomains.Any(d => host == d || host.EndsWith("." + d, StringComparison.Ordinal));
    }
}
