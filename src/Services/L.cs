namespace Photoport.Services;

/// <summary>
/// The short name the pages use for <see cref="Localizer"/>: T translates, F formats, P picks the
/// plural form of a count.
/// </summary>
public static class L
{
    public static string T(string key) => Localizer.Translate(key);
    public static string F(string key, params object[] args) => Localizer.Format(key, args);
    public static string P(string key, long n) => Localizer.PluralFormat(key, n);
    public static System.Globalization.CultureInfo Culture => Localizer.Culture;
    public static bool IsRtl => Localizer.IsRtl;
    public static string[] Languages => Localizer.Languages;
    public static string NativeName(string code) => Localizer.NativeName(code);
    public static void SetLanguage(string? code) => Localizer.SetLanguage(code);
}
