/*
 * Checks the translation files against the sources and checks the Localizer's behaviour at run
 * time. Uses scans every .cs file under src with regular expressions, recording for each key the
 * code reads how it is read and how many arguments follow it. The first test compares that map
 * with the English JSON in both directions and checks that each language has a native name. The
 * second test changes the process culture and the static Localizer language, and restores both in
 * finally so that later tests see English.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Photoport.Tests;

public class I18nTests
{
    static string Root()
    {
        // Walks up from the test's base directory until a folder holds src/Photoport.csproj, so
        // the path does not depend on how deep the build output sits.
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(d.FullName, "src", "Photoport.csproj"))) d = d.Parent!;
        return d.FullName;
    }

    // Counts the arguments after the first one of a call (or initializer) whose opening bracket
    // ends just before i, skipping nested brackets and string literals; returns that count and
    // the index of the closing bracket.
    static (int n, int end) Args(string s, int i)
    {
        // The scan starts just inside the opening bracket at depth 0. For L.F("K", a, f(b, c)) the
        // commas after "K" and after a are counted, the one inside f( is at depth 1 and is not,
        // and the final bracket returns (2, its index).
        int depth = 0, n = 0;
        for (; i < s.Length; i++)
        {
            var c = s[i];
            // Skips a string literal whole, jumping over backslash escapes, so brackets and commas
            // inside text are not counted.
            if (c == '"') { for (i++; s[i] != '"'; i++) if (s[i] == '\\') i++; }
            else if (c is '(' or '[' or '{') depth++;
            else if (c is ')' or ']' or '}') { if (depth-- == 0) return (n, i); }
            else if (c == ',' && depth == 0) n++;
        }
        // Without a closing bracket the scan ends at the string's length.
        return (n, i);
    }

    // Every key the sources read, with how each read uses it: "T" (no placeholders), "F<n>"
    // (n arguments), "P" (plural object) or "lit" (a PRO_REASON_/ERR_/PRO_F/INFO_ key named elsewhere).
    static Dictionary<string, HashSet<string>> Uses()
    {
        var uses = new Dictionary<string, HashSet<string>>();
        void Add(string k, string u) { if (!uses.TryGetValue(k, out var s)) uses[k] = s = new(); s.Add(u); }
        foreach (var f in Directory.EnumerateFiles(Path.Combine(Root(), "src"), "*.cs", SearchOption.AllDirectories))
        {
            // Files under obj are generated and are left out of the scan.
            if (f.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}")) continue;
            var s = File.ReadAllText(f);
            foreach (Match m in Regex.Matches(s, @"\bL\.([TFP])\("))
            {
                var (n, end) = Args(s, m.Index + m.Length);
                var inner = s[(m.Index + m.Length)..end];
                // A key written as the first argument gets the call's kind, with F carrying the
                // argument count, so L.F("K", x, y) is recorded as F2; otherwise every quoted
                // key-like string inside the call is taken as a plain T read.
                var lead = Regex.Match(inner, @"^\s*""([A-Z0-9_]+)""");
                if (lead.Success) Add(lead.Groups[1].Value, m.Groups[1].Value == "F" ? $"F{n}" : m.Groups[1].Value);
                else foreach (Match k in Regex.Matches(inner, @"""([A-Z0-9_]+)""")) Add(k.Groups[1].Value, "T");
            }
            // A ProRequest's first argument is the key and the remaining arguments fill its
            // placeholders.
            foreach (Match m in Regex.Matches(s, @"new ProRequest\(\s*""([A-Z0-9_]+)"""))
                Add(m.Groups[1].Value, $"F{Args(s, m.Index + "new ProRequest(".Length).n}");
            foreach (Match m in Regex.Matches(s, @"AlternativeKey\s*=\s*""([A-Z0-9_]+)"""))
            {
                // Looks at most 300 characters ahead for the matching argument array; Args counts
                // only the commas at depth 0, so { a, b } yields 1 and the key is recorded as F2.
                var a = Regex.Match(s[m.Index..Math.Min(s.Length, m.Index + 300)], @"AlternativeArgs\s*=\s*new object\[\]\s*\{");
                Add(m.Groups[1].Value, a.Success ? $"F{Args(s, m.Index + a.Index + a.Length).n + 1}" : "F0");
            }
            // Any quoted string of these shapes anywhere in a file counts as a use, whatever
            // surrounds it.
            foreach (Match m in Regex.Matches(s, @"""(PRO_REASON_[A-Z_]+|ERR_[A-Z]+|PRO_F\d|INFO_[A-Z_]+)"""))
                Add(m.Groups[1].Value, "lit");
        }
        return uses;
    }

    /// <summary>
    /// Collects the number after each opening brace, so {0:N0} and {0} both give 0.
    /// </summary>
    static HashSet<int> Holes(string s) =>
        Regex.Matches(s, @"\{(\d+)").Select(m => int.Parse(m.Groups[1].Value)).ToHashSet();

    static JsonElement Json(string name) =>
        JsonDocument.Parse(File.ReadAllText(Path.Combine(Root(), "src", "Resources", "i18n", name))).RootElement;

    [Fact]
    public void Every_key_the_code_reads_is_in_English_with_its_placeholders()
    {
        var en = Json("i18n.en.json").EnumerateObject().ToDictionary(p => p.Name, p => p.Value);
        var uses = Uses();
        var faults = new List<string>();
        foreach (var (key, how) in uses)
        {
            if (!en.TryGetValue(key, out var v)) { faults.Add($"{key}: missing"); continue; }
            // A key named only as a literal is shown through L.T or L.F without arguments.
            foreach (var u in how.Count == 1 && how.Contains("lit") ? new[] { "T" } : how.Where(u => u != "lit").ToArray())
            {
                if (u == "P")
                {
                    // A plural entry must be an object with exactly the keys one and other, and
                    // each must be a string whose only placeholder is {0}.
                    var ok = v.ValueKind == JsonValueKind.Object
                        && v.EnumerateObject().Select(p => p.Name).Order().SequenceEqual(new[] { "one", "other" })
                        && v.EnumerateObject().All(p => p.Value.ValueKind == JsonValueKind.String && Holes(p.Value.GetString()!).SetEquals(new[] { 0 }));
                    if (!ok) faults.Add($"{key}: not a plural object with {{0}}");
                    continue;
                }
                var n = u == "T" ? 0 : int.Parse(u[1..]);
                // The placeholders must be exactly 0 to n-1: an F2 read needs {0} and {1}, and
                // fails on a {2} or on a missing {1}.
                if (v.ValueKind != JsonValueKind.String || !Holes(v.GetString()!).SetEquals(Enumerable.Range(0, n)))
                    faults.Add($"{key}: read with {n} argument(s)");
            }
        }
        // This is the reverse check: an English key that no source reads is a fault too. All
        // faults are gathered before asserting, so a single run reports every one of them.
        faults.AddRange(en.Keys.Where(k => !uses.ContainsKey(k)).Select(k => $"{k}: never read"));
        Assert.Empty(faults);

        var names = Json("i18n._names.json");
        // Every language code the Localizer offers needs a non-blank native name; a missing entry
        // gives null and fails with the code as the message.
        Assert.All(Localizer.Languages, c =>
            Assert.False(string.IsNullOrWhiteSpace(names.TryGetProperty(c, out var n) ? n.GetString() : null), c));
    }

    [Fact]
    public void Localizer_falls_back_to_English_and_picks_the_plural()
    {
        var sys = CultureInfo.CurrentCulture;
        try
        {
            // The invariant system culture leaves each language its own formatting culture.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            Localizer.Init("fr");
            Assert.Equal("fr", Localizer.Code);
            // Under fr, CANCEL is expected in English, and an unknown key comes back as the key
            // itself.
            Assert.Equal("Cancel", Localizer.Translate("CANCEL"));
            Assert.Equal("NO_SUCH_KEY", Localizer.Translate("NO_SUCH_KEY"));
            Assert.Equal("Français", Localizer.NativeName("fr"));
            Assert.False(Localizer.IsRtl);
            Assert.Equal("1 photo", Localizer.PluralFormat("N_PHOTOS", 1));
            // The count is grouped with fr-FR's N0 format, not with the invariant culture set
            // above.
            Assert.Equal(1234.ToString("N0", new CultureInfo("fr-FR")) + " photos", Localizer.PluralFormat("N_PHOTOS", 1234));

            Assert.Equal("he", Localizer.Resolve("he"));
            Localizer.Init("he");
            Assert.True(Localizer.IsRtl);
            Assert.Equal("Cancel", Localizer.Translate("CANCEL"));
        }
        finally
        {
            CultureInfo.CurrentCulture = sys;
            // Localizer state is static, so English is put back for the other tests.
            Localizer.Init("en");
        }
    }
}
