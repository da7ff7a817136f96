namespace FiscalApp.Lib.Services;

/// <summary>
/// A Saudi national address on one line, in its usual order: building number and street, district,
/// city with postal code and additional number, country - e.g.
/// "7421 King Fahd Road, Al Olaya, Riyadh 12214-3245, Saudi Arabia". Empty parts are left out.
/// </summary>
public static class NationalAddressText
{
    public static string? Join(string? buildingNo, string? street, string? district, string? city,
        string? postalCode, string? additionalNo, string? country)
    {
        static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

        var postal = Clean(postalCode) is { } code
            ? (Clean(additionalNo) is { } extra ? code + "-" + extra : code)
            : Clean(additionalNo);
        var parts = new[]
        {
            string.Join(" ", new[] { Clean(buildingNo), Clean(street) }.Where(s => s != null)),
            Clean(district),
            string.Join(" ", new[] { Clean(city), postal }.Where(s => s != null)),
            Clean(country),
        }.Where(s => !string.IsNullOrEmpty(s)).ToList();

        return parts.Count == 0 ? null : string.Join(", ", parts);
    }
}
