using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Microsoft.Maui.Devices;

namespace Photoport;

public partial class App : Application
{
    public const string ProductName = "HEIC Image Converter & Viewer";

    public App()
    {
        // Must run before Localizer.Init: with an empty code Init resolves the language from
        // CurrentUICulture, so the pinned shot culture decides the UI language. An unknown shot
        // language throws before any culture is assigned and is ignored.
        ShotModeCulture();
        InitializeComponent();
        Localizer.Init(Services.ShotRig.Active ? "" : Services.AppSettings.UiLanguage);
    }

    // In screenshot mode pin (do not merely override) the process culture to the
    // shot language, for new threads as well as the current one.
    static void ShotModeCulture()
    {
        try
        {
            if (!Services.ShotRig.Active) return;
            var ci = new CultureInfo(Services.ShotRig.Lang);
            CultureInfo.DefaultThreadCurrentCulture = ci;
            CultureInfo.DefaultThreadCurrentUICulture = ci;
            CultureInfo.CurrentCulture = ci;
            CultureInfo.CurrentUICulture = ci;
        }
        catch { }
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        WinUI.CrashLog.Step("CreateWindow");
        var window = new Window(new AppShell())
        {
            Title = WindowTitle(),
            MinimumWidth = 520,
            MinimumHeight = 420,
        };

        // Sensible first-run size, centred on the main display.
        try
        {
            var di = DeviceDisplay.Current.MainDisplayInfo;
            // A density of zero or less is treated as 1 so the pixel-to-DIP division stays finite.
            var dip = di.Density > 0 ? di.Density : 1;
            var w = di.Width / dip; var h = di.Height / dip;
            if (w > 0 && h > 0)
            {
                // Example: 2560x1440 px at density 1.25 is 2048x1152 DIP, giving 1280x840 (both
                // capped), X = 384 and Y = 130.
                window.Width = Math.Min(1280, Math.Max(760, w * 0.86));
                window.Height = Math.Min(840, Math.Max(540, h * 0.84));
                // Max(0) keeps the window on screen when the 760x540 floor is larger than the
                // display.
                window.X = Math.Max(0, (w - window.Width) / 2);
                // Dividing by 2.4 instead of 2 sets the window slightly above true centre.
                window.Y = Math.Max(0, (h - window.Height) / 2.4);
            }
        }
        catch { }

        Services.PlatformBridge.Current.Attach(window);
        WinUI.CrashLog.Step("window created");
        return window;
    }

    // Prefer the app's reported display name, but never an internal or
    // leftover package name; otherwise fall back to the product name.
    static string WindowTitle()
    {
        try
        {
            var n = Microsoft.Maui.ApplicationModel.AppInfo.Current.Name;
            if (!string.IsNullOrWhiteSpace(n) && !n.Contains("FocusFlow", StringComparison.OrdinalIgnoreCase)
                                              && !n.Equals("Photoport", StringComparison.OrdinalIgnoreCase))
                return n;
        }
        catch { }
        return ProductName;
    }
}

/// <summary>
/// Small UI-language helper: strings live in the embedded resources
/// i18n.&lt;code&gt;.json with English (i18n.en.json) as the fallback.
/// Auto-detects the system UI language unless a code is given, falls back
/// to English otherwise, and announces Changed so live views re-render.
/// </summary>
public static class Localizer
{
    public static readonly string[] Languages =
        ["en", "fr", "es", "ar", "zh-cn", "de", "ru", "vi", "pt", "ja", "it", "tr", "ko", "pl", "ht", "hy", "uk", "zh-tw", "id", "he", "fa", "nl", "hu", "cs", "ro", "th", "sk", "fil", "am", "bg", "el", "sl", "sv", "sr", "fi", "mk", "ms", "pa", "no", "gd", "kn", "km", "om"];

    // Formatting culture for each UI language.
    static readonly Dictionary<string, string> Cultures = new()
    {
        ["en"] = "en-US", ["fr"] = "fr-FR", ["es"] = "es-ES",
        ["ar"] = "ar-SA", ["zh-cn"] = "zh-CN", ["de"] = "de-DE",
        ["ru"] = "ru-RU", ["vi"] = "vi-VN", ["pt"] = "pt-BR",
        ["ja"] = "ja-JP", ["it"] = "it-IT", ["tr"] = "tr-TR",
        ["ko"] = "ko-KR", ["pl"] = "pl-PL", ["ht"] = "fr-HT",
        ["hy"] = "hy-AM", ["uk"] = "uk-UA", ["zh-tw"] = "zh-TW",
        ["id"] = "id-ID", ["he"] = "he-IL", ["fa"] = "fa-IR",
        ["nl"] = "nl-NL", ["hu"] = "hu-HU", ["cs"] = "cs-CZ",
        ["ro"] = "ro-RO", ["th"] = "th-TH", ["sk"] = "sk-SK",
        ["fil"] = "fil-PH", ["am"] = "am-ET", ["bg"] = "bg-BG",
        ["el"] = "el-GR", ["sl"] = "sl-SI", ["sv"] = "sv-SE",
        ["sr"] = "sr-Latn-RS", ["fi"] = "fi-FI", ["mk"] = "mk-MK",
        ["ms"] = "ms-MY", ["pa"] = "pa-IN", ["no"] = "nb-NO",
        ["gd"] = "gd-GB", ["kn"] = "kn-IN", ["km"] = "km-KH",
        ["om"] = "om-ET",
    };

    static Dictionary<string, JsonElement> _en = new();
    static Dictionary<string, JsonElement> _cur = new();
    static Dictionary<string, string> _names = new();

    public static string Code { get; private set; } = "en";
    public static CultureInfo Culture { get; private set; } = CultureInfo.InvariantCulture;

    /// <summary>
    /// Only these three codes are right-to-left; every other code, including a fallback to English,
    /// is left-to-right.
    /// </summary>
    public static bool IsRtl => Code == "ar" || Code == "he" || Code == "fa";

    public static event Action? Changed;

    public static void Init(string? overrideCode)
    {
        // If the English resource is missing, every lookup falls back to returning its key.
        _en = Load("en") ?? new();
        _names = LoadNames();
        Apply(Resolve(overrideCode));
    }

    public static void SetLanguage(string? overrideCode)
    {
        Apply(Resolve(overrideCode));
        // Changed fires only here, never from Init, so the first render happens without it.
        Changed?.Invoke();
    }

    static void Apply(string code)
    {
        Code = code;
        // A language whose resource fails to load shares the English dictionary while Code still
        // reports the requested language.
        _cur = code == "en" ? _en : (Load(code) ?? _en);
        // Culture drives date/number formatting. Prefer the user's exact system
        // culture when it agrees with the resolved language, so formatting
        // matches their region; keep the language's own culture whenever the
        // system differs in language or text direction, or the script matters.
        try
        {
            var backstop = Cultures.TryGetValue(code, out var c) ? c : "en-US";
            Culture = CultureInfo.GetCultureInfo(backstop);
            // In screenshot mode this is the pinned shot culture.
            var sys = CultureInfo.CurrentCulture;
            var script = code.StartsWith("zh") || code == "sr" || code == "pa"; // script follows the language, not the region
            if (!string.IsNullOrEmpty(sys.Name) && !script
                && sys.TextInfo.IsRightToLeft == Culture.TextInfo.IsRightToLeft
                && string.Equals(sys.TwoLetterISOLanguageName, Culture.TwoLetterISOLanguageName, StringComparison.OrdinalIgnoreCase))
                Culture = sys;
        }
        catch { Culture = CultureInfo.CurrentCulture; }
    }

    public static string Resolve(string? overrideCode)
    {
        // The match is exact and case-sensitive: "FR" or "zh-CN" are not accepted and fall through
        // to detection.
        if (!string.IsNullOrWhiteSpace(overrideCode) && Languages.Contains(overrideCode))
            return overrideCode;
        return FromCulture(CultureInfo.CurrentUICulture);
    }

    public static string FromCulture(CultureInfo ci)
    {
        var ui = (ci.Name ?? "").ToLowerInvariant();
        // Traditional for the Hant script or TW, HK and MO regions; bare "zh" and all other
        // Chinese variants map to Simplified.
        if (ui.StartsWith("zh"))
            return (!ui.Contains("hant") && !ui.EndsWith("-tw") && !ui.EndsWith("-hk") && !ui.EndsWith("-mo"))
                ? "zh-cn" : "zh-tw";
        var two = (ci.TwoLetterISOLanguageName ?? "en").ToLowerInvariant();
        // Maps alternative or older ISO codes onto the listed codes. The invariant culture, or
        // anything unlisted, ends as "en".
        two = two switch { "nb" or "nn" => "no", "iw" => "he", "tl" => "fil", _ => two };
        return Languages.Contains(two) ? two : "en";
    }

    static Dictionary<string, JsonElement>? Load(string code)
    {
        try
        {
            // The manifest name must be exactly i18n.<code>.json, matching the codes in Languages.
            using var s = typeof(Localizer).Assembly.GetManifestResourceStream($"i18n.{code}.json");
            if (s is null) return null;
            using var doc = JsonDocument.Parse(s);
            var dict = new Dictionary<string, JsonElement>();
            foreach (var p in doc.RootElement.EnumerateObject())
                dict[p.Name] = p.Value.Clone();
            return dict;
        }
        catch { return null; }
    }

    static Dictionary<string, string> LoadNames()
    {
        var dict = new Dictionary<string, string>();
        try
        {
            using var s = typeof(Localizer).Assembly.GetManifestResourceStream("i18n._names.json");
            if (s is null) return dict;
            using var doc = JsonDocument.Parse(s);
            foreach (var p in doc.RootElement.EnumerateObject())
                dict[p.Name] = p.Value.GetString() ?? p.Name;
        }
        catch { }
        return dict;
    }

    public static string NativeName(string code) =>
        _names.TryGetValue(code, out var n) ? n : code;

    public static string Translate(string key)
    {
        // An empty translation counts as missing and falls back to English. A key missing
        // everywhere returns the key itself.
        if (_cur.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.String)
        {
            var s = v.GetString();
            if (!string.IsNullOrEmpty(s)) return s!;
        }
        if (_en.TryGetValue(key, out var e) && e.ValueKind == JsonValueKind.String)
            return e.GetString() ?? key;
        return key;
    }

    // Text for a specific language code, falling back to English. Languages
    // other than the current one are loaded once and cached.
    static readonly Dictionary<string, Dictionary<string, JsonElement>> _other = new();
    public static string TranslateIn(string code, string key)
    {
        if (code == Code) return Translate(key);
        Dictionary<string, JsonElement> d;
        if (code == "en") d = _en;
        else if (!_other.TryGetValue(code, out d!))
            _other[code] = d = Load(code) ?? _en;
        if (d.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(v.GetString()))
            return v.GetString()!;
        return _en.TryGetValue(key, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() ?? key : key;
    }

    public static string Format(string key, params object[] args)
    {
        var s = Translate(key);
        // A malformed pattern or too few arguments returns the unformatted text.
        try { return string.Format(Culture, s, args); }
        catch { return s; }
    }

    // Plural pattern keys: the element is either a plain string with {0}, or an
    // object with CLDR categories where the count picks zero/one/two/few/many/other
    // (falling back to "other"). {0} receives the count formatted for the culture.
    public static string PluralFormat(string key, long n)
    {
        var pattern = PickPlural(_cur, key, Code, n) ?? PickPlural(_en, key, "en", n) ?? key;
        // The count goes in already formatted, e.g. 1234 in de-DE becomes "1.234".
        try { return string.Format(Culture, pattern, n.ToString("N0", Culture)); }
        catch { return pattern; }
    }

    static string? PickPlural(Dictionary<string, JsonElement> d, string key, string code, long n)
    {
        if (!d.TryGetValue(key, out var el)) return null;
        if (el.ValueKind == JsonValueKind.String) return el.GetString();
        if (el.ValueKind != JsonValueKind.Object) return null;
        // The English fallback passes "en", so English plural rules pick its category.
        var cat = global::Photoport.Plural.Category(code, n);
        if (el.TryGetProperty(cat, out var v) && v.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(v.GetString()))
            return v.GetString();
        return el.TryGetProperty("other", out var o) && o.ValueKind == JsonValueKind.String ? o.GetString() : null;
    }
}
