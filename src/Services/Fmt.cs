namespace Photoport.Services;

/// <summary>Sizes, size changes and remaining times as short text in the UI culture.</summary>
public static class Fmt
{
    static readonly string[] Units = ["B", "KB", "MB", "GB", "TB"];

    /// <summary>1 288 490 bytes gives "1.2 MB".</summary>
    public static string Bytes(long bytes)
    {
        double v = bytes;
        int u = 0;
        while (Math.Abs(v) >= 1024 && u < Units.Length - 1) { v /= 1024; u++; }
        return $"{v.ToString(u == 0 ? "0" : "0.#", L.Culture)} {Units[u]}";
    }

    /// <summary>The size change in percent, signed: 1000 to 650 bytes gives "-35%".</summary>
    public static string Change(long inBytes, long outBytes)
    {
        if (inBytes <= 0) return "";
        var pct = Math.Round((outBytes - inBytes) * 100.0 / inBytes);
        return (pct > 0 ? "+" : "") + pct.ToString("0", L.Culture) + "%";
    }

    /// <summary>A short remaining time: "45 s", "3 min", "1 h 5 min".</summary>
    public static string Duration(TimeSpan t)
    {
        if (t.TotalSeconds < 60) return $"{Math.Max(1, (int)Math.Ceiling(t.TotalSeconds))} s";
        if (t.TotalMinutes < 60) return $"{(int)Math.Ceiling(t.TotalMinutes)} min";
        return $"{(int)t.TotalHours} h {t.Minutes} min";
    }
}
