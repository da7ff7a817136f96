// Spells out an amount in words, in English and Arabic, in the bookkeeping style
// ("… Only" / "فقط … لا غير"), split into major and minor units by the currency's Alpha3 code.

using System.Numerics;

namespace FiscalApp.Lib.Services;

public static class AmountInWords
{
    sealed record CurrencyUnit(
        string EnSingular, string EnPlural,
        string ArSingle, string ArDual, string ArPlural, string ArAccusative,
        bool ArFeminine);

    // One currency's vocabulary: its minor-unit scale plus the spoken name of each unit
    // in both languages and in the cases they need.
    sealed record CurrencyWords(int Decimals, CurrencyUnit Major, CurrencyUnit Minor);

    // Currencies that are spoken by name; any other code falls back to digits for the minor part.
    static readonly Dictionary<string, CurrencyWords> Currencies = new(StringComparer.OrdinalIgnoreCase)
    {
        ["SAR"] = new(2, new("Saudi Riyal", "Saudi Riyals", "ريال سعودي", "ريالان سعوديان", "ريالات سعودية", "ريالاً سعودياً", false),
            new("Halala", "Halalas", "هللة", "هللتان", "هللات", "هللة", true)),
        ["AED"] = new(2, new("UAE Dirham", "UAE Dirhams", "درهم إماراتي", "درهمان إماراتيان", "دراهم إماراتية", "درهماً إماراتياً", false),
            new("Fils", "Fils", "فلس", "فلسان", "فلوس", "فلساً", false)),
        ["USD"] = new(2, new("US Dollar", "US Dollars", "دولار أمريكي", "دولاران أمريكيان", "دولارات أمريكية", "دولاراً أمريكياً", false),
            new("Cent", "Cents", "سنت", "سنتان", "سنتات", "سنتاً", false))
    };

    public static bool IsSupported(string? currencyCode) =>
        currencyCode is not null && Currencies.ContainsKey(currencyCode);

    /// <summary>Total in English, e.g. "Three Thousand Nine Hundred Sixty-Three Saudi Riyals and Ninety-Seven Halalas Only".</summary>
    public static string ToEnglish(decimal amount, string currencyCode)
    {
        var (negative, major, minor, c) = Split(amount, currencyCode);
        var sign = negative ? "Minus " : "";

        if (c is null)
        {
            // A currency with no rules here cannot be named; the Alpha3 code stands in.
            var unit = string.IsNullOrWhiteSpace(currencyCode) ? "" : $" {currencyCode.ToUpperInvariant()}";
            // Unknown currencies show the minor part as two digits over 100, e.g. 5 becomes
            // "05/100".
            var fraction = minor > 0 ? $" and {minor:00}/100" : "";
            return $"{sign}{EnglishNumber(major)}{unit}{fraction} Only";
        }

        string Part(long n, CurrencyUnit unit) => EnglishNumber(n) + " " + (n == 1 ? unit.EnSingular : unit.EnPlural);

        // Zero major units are dropped ("Ninety Halalas Only", not "Zero Riyals and ...").
        if (major == 0 && minor > 0)
            return $"{sign}{Part(minor, c.Minor)} Only";

        // Zero in both parts still prints, as "Zero Saudi Riyals Only".
        return $"{sign}{Part(major, c.Major)}{(minor > 0 ? $" and {Part(minor, c.Minor)}" : "")} Only";
    }

    /// <summary>Total in Arabic, e.g. "فقط ثلاثة آلاف وتسعمائة وثلاثة وستون ريالاً سعودياً وسبع وتسعون هللة لا غير".</summary>
    public static string ToArabic(decimal amount, string currencyCode)
    {
        var (negative, major, minor, c) = Split(amount, currencyCode);
        var sign = negative ? "سالب " : "";

        if (c is null)
        {
            var unit = string.IsNullOrWhiteSpace(currencyCode) ? "" : $" {currencyCode.ToUpperInvariant()}";
            var fraction = minor > 0 ? $" و{minor:00}/100" : "";
            return $"فقط {sign}{ArabicCounted(major, noun: null)}{unit}{fraction} لا غير";
        }

        string body;
        if (major == 0 && minor > 0)
            body = ArabicCounted(minor, c.Minor);
        else
        {
            body = ArabicCounted(major, c.Major);
            if (minor > 0)
                body += " و" + ArabicCounted(minor, c.Minor);
        }

        return "فقط " + sign + body + " لا غير";
    }

    // Rounds to the currency's own scale (two decimals for unknown codes) before splitting
    // the magnitude into major and minor units.
    static (bool Negative, long Major, long Minor, CurrencyWords? Currency) Split(decimal amount, string? currencyCode)
    {
        // The lookup ignores case, and a null code never matches.
        Currencies.TryGetValue(currencyCode ?? "", out var currency);
        var decimals = currency?.Decimals ?? 2;
        // Rounding happens before the split. So 12.345 becomes 12.35 (major 12, minor 35), and
        // 0.999 becomes 1.00 (major 1, minor 0), never a minor of 100.
        var magnitude = decimal.Round(decimal.Abs(amount), decimals, MidpointRounding.AwayFromZero);

        // Magnitudes above long.MaxValue throw OverflowException on this cast.
        var major = (long)decimal.Truncate(magnitude);
        var minor = (long)decimal.Round((magnitude - major) * (decimal)Math.Pow(10, decimals));
        // The sign is kept only when a non-zero value survives rounding, so -0.001 reads as zero,
        // not minus zero.
        return (amount < 0 && magnitude != 0, major, minor, currency);
    }

    // English

    static readonly string[] EnOnes =
    {
        "Zero", "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight", "Nine", "Ten",
        "Eleven", "Twelve", "Thirteen", "Fourteen", "Fifteen", "Sixteen", "Seventeen", "Eighteen", "Nineteen"
    };

    /// <summary>
    /// Slots 0 and 1 stay empty because 0-19 come from EnOnes.
    /// </summary>
    static readonly string[] EnTens = { "", "", "Twenty", "Thirty", "Forty", "Fifty", "Sixty", "Seventy", "Eighty", "Ninety" };

    static readonly (long Value, string Name)[] EnScales =
    {
        (1_000_000_000_000, "Trillion"), (1_000_000_000, "Billion"), (1_000_000, "Million"), (1_000, "Thousand")
    };

    static string EnglishNumber(long n)
    {
        if (n == 0) return "Zero";
        var parts = new List<string>();
        // Scales run largest first and each peels off one group: 3963 gives "Three Thousand", then
        // "Nine Hundred Sixty-Three".
        foreach (var (value, name) in EnScales)
        {
            if (n >= value)
            {
                parts.Add(EnglishUnder1000((int)(n / value)) + " " + name);
                n %= value;
            }
        }
        if (n > 0) parts.Add(EnglishUnder1000((int)n));
        return string.Join(" ", parts);
    }

    static string EnglishUnder1000(int n)
    {
        var parts = new List<string>();
        if (n >= 100)
        {
            parts.Add(EnOnes[n / 100] + " Hundred");
            n %= 100;
        }
        if (n >= 20)
            parts.Add(n % 10 == 0 ? EnTens[n / 10] : EnTens[n / 10] + "-" + EnOnes[n % 10]);
        else if (n > 0)
            parts.Add(EnOnes[n]);
        return string.Join(" ", parts);
    }

    // Arabic

    // The form a counted noun takes.
    enum ArabicForm { Single, Dual, Plural, Accusative }

    /// <summary>
    /// The arrays are named for the counted noun's gender, not the number's. Index 0 is unused
    /// because zero is never spoken inside a number.
    /// </summary>
    static readonly string[] ArUnitsForMasculineNoun = { "", "واحد", "اثنان", "ثلاثة", "أربعة", "خمسة", "ستة", "سبعة", "ثمانية", "تسعة", "عشرة" };
    static readonly string[] ArUnitsForFeminineNoun = { "", "واحدة", "اثنتان", "ثلاث", "أربع", "خمس", "ست", "سبع", "ثماني", "تسع", "عشر" };
    static readonly string[] ArTens = { "", "", "عشرون", "ثلاثون", "أربعون", "خمسون", "ستون", "سبعون", "ثمانون", "تسعون" };
    static readonly string[] ArHundreds = { "", "مائة", "مائتان", "ثلاثمائة", "أربعمائة", "خمسمائة", "ستمائة", "سبعمائة", "ثمانمائة", "تسعمائة" };

    // Large scales connect with و and leave no trailing "zero".
    static readonly (long Value, string Singular, string Dual, string DualConstruct, string Plural, string Accusative)[] ArScales =
    {
        (1_000_000_000, "مليار", "ملياران", "مليارا", "مليارات", "ملياراً"),
        (1_000_000, "مليون", "مليونان", "مليونا", "ملايين", "مليوناً"),
        (1_000, "ألف", "ألفان", "ألفا", "آلاف", "ألفاً")
    };

    // One puts the noun first and the number after it; two is said by the dual noun alone.
    static string ArabicCounted(long n, CurrencyUnit? noun)
    {
        if (noun is null)
            return n == 0 ? "صفر" : ArabicNumber(n, feminine: false);

        if (n == 0) return "صفر " + noun.ArSingle;
        if (n == 1) return noun.ArSingle + " " + (noun.ArFeminine ? "واحدة" : "واحد");
        if (n == 2) return noun.ArDual;

        var noun_ = (FormFor(n) switch
        {
            ArabicForm.Plural => noun.ArPlural,
            ArabicForm.Accusative => noun.ArAccusative,
            _ => noun.ArSingle
        });
        return ArabicNumber(n, noun.ArFeminine) + " " + noun_;
    }

    // The last two digits pick the noun's form: 3-10 take the plural, 11 and up the
    // accusative singular, the rest the singular.
    static ArabicForm FormFor(long n)
    {
        // E.g. 3963 ends in 63, so the noun takes the accusative. 100 and 102 end in 0 and 2, so
        // it stays singular.
        var lastTwo = n % 100;
        return lastTwo is >= 3 and <= 10 ? ArabicForm.Plural : lastTwo >= 11 ? ArabicForm.Accusative : ArabicForm.Single;
    }

    static string ArabicNumber(long n, bool feminine)
    {
        var parts = new List<string>();
        foreach (var (value, sg, dual, dualConstruct, plural, acc) in ArScales)
        {
            var count = n / value;
            if (count == 0) continue;
            n %= value;

            // A count with nothing after it leads straight into the noun and takes the construct form.
            var standsAlone = n == 0;
            if (count == 1) parts.Add(sg);
            else if (count == 2) parts.Add(standsAlone ? dualConstruct : dual);
            else
            {
                // Counts of 3-10 take the plural, e.g. 3000 gives "ثلاثة آلاف". A count of 11 or
                // more takes the accusative unless nothing follows it.
                var noun = FormFor(count) switch
                {
                    ArabicForm.Plural => plural,
                    ArabicForm.Accusative => standsAlone ? sg : acc,
                    _ => sg
                };
                // Scale nouns take masculine-noun units. Only a billions count can reach 1000 and
                // recurse.
                var counted = count < 1000 ? ArabicUnder1000((int)count, false, beforeNoun: true) : ArabicNumber(count, false);
                parts.Add(counted + " " + noun);
            }
        }
        // The remainder agrees with the currency noun's gender.
        if (n > 0) parts.Add(ArabicUnder1000((int)n, feminine, beforeNoun: true));
        // Groups join with و, e.g. "ثلاثة آلاف وتسعمائة وثلاثة وستون".
        return string.Join(" و", parts);
    }

    static string ArabicUnder1000(int n, bool feminineNoun, bool beforeNoun = false)
    {
        var parts = new List<string>();
        var hundreds = n / 100;
        var rest = n % 100;
        if (hundreds > 0)
            parts.Add(hundreds == 2 && rest == 0 && beforeNoun ? "مائتا" : ArHundreds[hundreds]);
        if (rest > 0)
        {
            var units = feminineNoun ? ArUnitsForFeminineNoun : ArUnitsForMasculineNoun;
            // 11 and 12 have their own forms. 13-19 put the unit before عشر or عشرة.
            if (rest <= 10)
                parts.Add(units[rest]);
            else if (rest == 11)
                parts.Add(feminineNoun ? "إحدى عشرة" : "أحد عشر");
            else if (rest == 12)
                parts.Add(feminineNoun ? "اثنتا عشرة" : "اثنا عشر");
            else if (rest < 20)
                parts.Add(units[rest - 10] + " " + (feminineNoun ? "عشرة" : "عشر"));
            else
            {
                var unit = rest % 10;
                var tens = ArTens[rest / 10];
                if (unit == 0)
                    parts.Add(tens);
                else
                {
                    // The unit comes before the tens, e.g. 63 gives "ثلاثة وستون". A unit of one
                    // uses واحد or إحدى.
                    var unitWord = unit == 1 ? (feminineNoun ? "إحدى" : "واحد") : units[unit];
                    parts.Add(unitWord + " و" + tens);
                }
            }
        }
        return string.Join(" و", parts);
    }
}
