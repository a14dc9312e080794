/*
 * Maps a language code and a count to its CLDR plural category name, which picks the translated
 * form of a count. Each case reads only the count's absolute value and its last one or two digits.
 * Codes not listed fall to the English one/other rule.
 */
namespace Photoport;

/// <summary>
/// CLDR plural categories (zero, one, two, few, many, other) of a whole number, for each language
/// of <see cref="Localizer.Languages"/>.
/// </summary>
public static class Plural
{
    public static string Category(string code, long n)
    {
        // A negative count takes the category of its size, so -1 reads as 1.
        n = Math.Abs(n);
        long m10 = n % 10, m100 = n % 100;
        // Exact millions, such as 2 000 000, give "many" in French, Portuguese, Spanish and
        // Italian; zero is kept out.
        bool million = n != 0 && n % 1_000_000 == 0;
        switch (code)
        {
            // No plural forms.
            case "zh-cn": case "zh-tw": case "ja": case "ko": case "vi": case "th": case "id": case "ms": case "km":
                return "other";
            case "fr": case "pt":
                return n <= 1 ? "one" : million ? "many" : "other";
            case "es": case "it":
                return n == 1 ? "one" : million ? "many" : "other";
            case "hy": case "am": case "fa": case "kn": case "pa":
                return n <= 1 ? "one" : "other";
            case "fil":
                return m10 is 4 or 6 or 9 ? "other" : "one";
            case "mk":
                return m10 == 1 && m100 != 11 ? "one" : "other";
            case "ru": case "uk":
                // 22 gives few (it ends in 2, not 12 to 14), while 11 and 112 give many.
                return m10 == 1 && m100 != 11 ? "one"
                    : m10 is >= 2 and <= 4 && m100 is < 12 or > 14 ? "few" : "many";
            case "pl":
                return n == 1 ? "one" : m10 is >= 2 and <= 4 && m100 is < 12 or > 14 ? "few" : "many";
            case "sr":
                return m10 == 1 && m100 != 11 ? "one"
                    : m10 is >= 2 and <= 4 && m100 is < 12 or > 14 ? "few" : "other";
            case "cs": case "sk":
                return n == 1 ? "one" : n is >= 2 and <= 4 ? "few" : "other";
            case "ro":
                return n == 1 ? "one" : n == 0 || m100 is >= 2 and <= 19 ? "few" : "other";
            case "sl":
                // 102 gives two, since only the last two digits are read.
                return m100 switch { 1 => "one", 2 => "two", 3 or 4 => "few", _ => "other" };
            case "he":
                return n switch { 1 => "one", 2 => "two", _ => "other" };
            case "gd":
                return n switch { 1 or 11 => "one", 2 or 12 => "two", (>= 3 and <= 10) or (>= 13 and <= 19) => "few", _ => "other" };
            case "ar":
                // 105 gives few, 111 many, 100 and 102 other, since past 2 only the last two
                // digits count.
                return n switch { 0 => "zero", 1 => "one", 2 => "two", _ => m100 switch { >= 3 and <= 10 => "few", >= 11 => "many", _ => "other" } };
            // en, de, nl, sv, fi, no, bg, el, hu, tr, ht, om and any other code.
            default:
                return n == 1 ? "one" : "other";
        }
    }
}
