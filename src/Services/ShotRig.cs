namespace Photoport.Services;

/// <summary>
/// Screenshot mode: on while <see cref="ShotMode"/> finds its flag file, whose text names the
/// language and the page to start on, e.g. "de viewer" (defaults: "en", the library).
/// </summary>
public static class ShotRig
{
    const string FlagFile = @"C:\caps\shotmode.flag";

    public static bool Active => ShotMode.Active;
    public static string Lang => Word(0) ?? "en";
    public static string Page => Word(1) ?? "library";

    static string? Word(int i)
    {
        try
        {
            var words = File.ReadAllText(FlagFile).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            return i < words.Length ? words[i] : null;
        }
        catch { return null; }
    }
}
