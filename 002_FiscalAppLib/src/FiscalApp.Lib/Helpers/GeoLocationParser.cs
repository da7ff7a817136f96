/*
 * Extracts a latitude/longitude pair from free text such as a shared maps link, a geo: URI, a
 * degrees-minutes-seconds string or a bare number pair. TryParse first URL-decodes the input, then
 * tries the DMS pattern, then each link pattern in array order. Every candidate must pass IsValid
 * before it is returned, rounded to 7 decimal places. If nothing qualifies, the result is null.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace FiscalApp.Lib.Helpers
{
    public static class GeoLocationParser
    {
        private const string Num = @"(-?\d{1,3}\.\d+)";

        /// <summary>
        /// Patterns are tried in this order and the first valid pair wins, so the link-specific
        /// forms take priority over the loose bare-pair pattern at the end. That last pattern needs
        /// at least 3 decimals on each number and at most 2 integer digits for latitude, and its
        /// lookarounds stop it matching inside a longer number.
        /// </summary>
        private static readonly Regex[] Patterns =
        {
            new Regex(@"!3d(-?\d{1,3}\.\d+)!4d(-?\d{1,3}\.\d+)", RegexOptions.Compiled),
            new Regex(@"[?&](?:q|query|ll|sll|destination|daddr|center|coordinates)=(?:loc:)?\s*\+?(-?\d{1,3}\.\d+)\s*,\s*\+?(-?\d{1,3}\.\d+)",
                RegexOptions.Compiled | RegexOptions.IgnoreCase),
            new Regex(@"mlat=(-?\d{1,3}\.\d+)&mlon=(-?\d{1,3}\.\d+)", RegexOptions.Compiled | RegexOptions.IgnoreCase),
            new Regex(@"#map=\d+/(-?\d{1,3}\.\d+)/(-?\d{1,3}\.\d+)", RegexOptions.Compiled),
            new Regex(@"@(-?\d{1,3}\.\d+),(-?\d{1,3}\.\d+)", RegexOptions.Compiled),
            new Regex(@"geo:(-?\d{1,3}\.\d+),(-?\d{1,3}\.\d+)", RegexOptions.Compiled | RegexOptions.IgnoreCase),
            new Regex(@"(?<![\d.])(-?\d{1,2}\.\d{3,})\s*[,;\s]\s*(-?\d{1,3}\.\d{3,})(?![\d.])", RegexOptions.Compiled),
        };

        // 25°12'34"N 55°16'56"E  (also ' as minutes)
        private static readonly Regex DmsPattern = new Regex(
            @"(\d{1,3})\s*°\s*(\d{1,2})\s*['′]\s*(\d{1,2}(?:\.\d+)?)\s*(?:""|″|'')?\s*([NS])[\s,]+(\d{1,3})\s*°\s*(\d{1,2})\s*['′]\s*(\d{1,2}(?:\.\d+)?)\s*(?:""|″|'')?\s*([EW])",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Bounds are inclusive. An exact 0,0 pair is rejected, so a match that yields zeros is
        /// treated as no coordinates and the search goes on.
        /// </summary>
        public static bool IsValid(double lat, double lng)
        {
            return lat >= -90 && lat <= 90 && lng >= -180 && lng <= 180 && !(lat == 0 && lng == 0);
        }

        /// <summary>
        /// Accepts a maps link of any common form, or a bare "lat,lng" pair.
        /// Returns null when no recognisable coordinates are present.
        /// </summary>
        public static (double Lat, double Lng)? TryParse(string? text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;

            // Shared links arrive URL-encoded at least once; if the pin only exists once
            // decoded ("%2C") the whole @...,...z block would otherwise be missed.
            var decoded = text;
            // Decodes at most twice and stops early once the text no longer changes. For example,
            // "%252C" becomes "%2C" and then ",". Each pass turns '+' into a space before
            // unescaping.
            for (var i = 0; i < 2; i++)
            {
                var next = Uri.UnescapeDataString(decoded.Replace('+', ' '));
                if (next == decoded) break;
                decoded = next;
            }

            // DMS is checked before the decimal patterns. If its result fails IsValid, the
            // patterns are still tried.
            var dms = DmsPattern.Match(decoded);
            if (dms.Success)
            {
                var lat = FromDms(dms.Groups[1].Value, dms.Groups[2].Value, dms.Groups[3].Value, dms.Groups[4].Value);
                var lng = FromDms(dms.Groups[5].Value, dms.Groups[6].Value, dms.Groups[7].Value, dms.Groups[8].Value);
                if (IsValid(lat, lng)) return (Math.Round(lat, 7), Math.Round(lng, 7));
            }

            foreach (var pattern in Patterns)
            {
                foreach (Match m in pattern.Matches(decoded))
                {
                    // A failed parse or an invalid pair only skips this match; later matches of
                    // the same pattern are still tried.
                    if (!double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var lat)) continue;
                    if (!double.TryParse(m.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var lng)) continue;
                    if (IsValid(lat, lng)) return (Math.Round(lat, 7), Math.Round(lng, 7));
                }
            }
            return null;
        }

        /// <summary>
        /// For example, 25°12'34"N gives 25 + 12/60 + 34/3600 = 25.2094444. An S or W hemisphere,
        /// in either case, negates the result.
        /// </summary>
        private static double FromDms(string deg, string min, string sec, string hemisphere)
        {
            var value = double.Parse(deg, CultureInfo.InvariantCulture)
                      + double.Parse(min, CultureInfo.InvariantCulture) / 60d
                      + double.Parse(sec, CultureInfo.InvariantCulture) / 3600d;
            return (hemisphere.ToUpperInvariant() == "S" || hemisphere.ToUpperInvariant() == "W") ? -value : value;
        }
    }
}
