using System.Globalization;

namespace Photoport.Engine;

// Output base names from a pattern such as "{name}_{date}".
public static class NamePattern
{
    // The token chips under the pattern field.
    public static readonly string[] Tokens = ["{name}", "{n}", "{date}", "{time}", "{size}"];

    // {name} the source name without extension, {n} the 1-based number padded to
    // the batch's width ("007" of 120), {date}/{time} when the photo was taken
    // (else the file's last write), {size} as "4032x3024". Unknown text stays.
    public static string Apply(string pattern, string src, int index, int count, DateTime? when, int srcW, int srcH)
    {
        string name = Path.GetFileNameWithoutExtension(src);
        DateTime at = when ?? File.GetLastWriteTime(src);
        string n = (index + 1).ToString(CultureInfo.InvariantCulture)
                   .PadLeft(Math.Max(1, count).ToString(CultureInfo.InvariantCulture).Length, '0');
        string s = (pattern ?? "")
            .Replace("{name}", name, StringComparison.OrdinalIgnoreCase)
            .Replace("{n}", n, StringComparison.OrdinalIgnoreCase)
            .Replace("{date}", at.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("{time}", at.ToString("HH-mm-ss", CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("{size}", $"{srcW}x{srcH}", StringComparison.OrdinalIgnoreCase);
        s = SanitizeName(s);
        // A pattern that leaves nothing usable falls back to the source's own name.
        return string.IsNullOrWhiteSpace(s) ? SanitizeName(name) : s;
    }

    // Drops what a Windows file name cannot hold (separators included), and the
    // trailing dots and spaces Windows would drop itself.
    public static string SanitizeName(string s)
    {
        var chars = (s ?? "").Where(c => c >= 32 && !Invalid.Contains(c)).ToArray();
        return new string(chars).TrimEnd('.', ' ');
    }

    private const string Invalid = "<>:\"/\\|?*";
}
