/*
 * Resolves a latitude and longitude from pasted text. The text can hold coordinates in degrees,
 * minutes and seconds, or a maps short link that is followed one redirect at a time on map hosts
 * served in process on 127.0.0.1. Links are registered with the hosts by PUT before resolving, and
 * the hosts record each request, so the test can show which links were fetched and which were
 * refused without a request.
 */
using System.Net.Http.Json;
using FiscalApp.Lib.Services;
using MapLinkStandIn;
using Xunit;

namespace FiscalApp.Tests.Van
{
    // A customer's or a stop's location pasted as text or a shared maps link; stubs/MapLinkStandIn answers for the
    // map hosts on 127.0.0.1 with the links shared with it, and the host's "geo-link" client reaches it there.
    public class GeoLinkTests
    {
        [Fact]
        public async Task A_pasted_location_is_read_from_the_text_or_by_following_a_short_link_hop_by_hop_but_never_off_the_allowed_hosts()
        {
            await using var maps = await MapHosts.StartAsync();
            var resolver = new GeoLinkResolver(maps.ClientFactory());
            using var client = maps.CreateClient();
            // Each shared link answers with its target plus a place name and coordinates.
            async Task Share(string link, string target, string name, double latitude, double longitude) =>
                (await client.PutAsJsonAsync(link, new MapHosts.Link(target, name, latitude, longitude))).EnsureSuccessStatusCode();
            await Share("https://maps.app.goo.gl/DubaiMall", "https://www.google.com/maps/place/The+Dubai+Mall/@25.1975,55.2796,17z", "The Dubai Mall", 25.1975, 55.2796);
            // This chain takes two hops: a short link leads to another short link, which leads to
            // a cid page whose URL carries no coordinates.
            await Share("https://goo.gl/maps/GoldSouk", "https://maps.app.goo.gl/GoldSouk", "Gold Souk", 25.2697, 55.2973);
            await Share("https://maps.app.goo.gl/GoldSouk", "https://www.google.com/maps?cid=8461263185270434816", "Gold Souk", 25.2697, 55.2973);

            // The text alone gives the result, with no request: 25°12'17.28" is 25 + 12/60 +
            // 17.28/3600 = 25.2048, and 55°16'14.88" is 55.2708.
            Assert.Equal((25.2048, 55.2708), await resolver.ResolveAsync("Warehouse gate 25°12'17.28\"N 55°16'14.88\"E"));
            // The link is found inside surrounding text, and its one-hop target carries
            // @25.1975,55.2796.
            Assert.Equal((25.1975, 55.2796), await resolver.ResolveAsync("Our shop: https://maps.app.goo.gl/DubaiMall"));
            Assert.Equal((25.2697, 55.2973), await resolver.ResolveAsync("https://goo.gl/maps/GoldSouk"));
            // The host is allowed but the link was never shared, so it is fetched and yields null.
            Assert.Null(await resolver.ResolveAsync("https://maps.app.goo.gl/NoSuchPlace"));
            // An unlisted host and a non-default port are both refused before any request, as the
            // log below shows.
            Assert.Null(await resolver.ResolveAsync("https://maps.example.net/s/DubaiMall"));
            Assert.Null(await resolver.ResolveAsync("https://maps.app.goo.gl:8443/DubaiMall"));

            // The exact request log shows each hop in order and nothing for the plain-text case or
            // the refused links.
            Assert.Equal(new[]
            {
                "maps.app.goo.gl/DubaiMall", "goo.gl/maps/GoldSouk", "maps.app.goo.gl/GoldSouk", "www.google.com/maps?cid=8461263185270434816", "maps.app.goo.gl/NoSuchPlace"
            }, maps.Requests);
        }
    }
}
