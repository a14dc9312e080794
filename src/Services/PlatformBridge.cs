namespace Photoport.Services;

/// <summary>
/// Where the platform part plugs in: the current bridge, and the files the OS hands over (launch
/// arguments, "Open with"). Files handed over before MainPage is loaded wait as pending files;
/// after that they raise FilesActivated.
/// </summary>
public static class PlatformBridge
{
    public static IPlatformBridge Current { get; set; } = null!;

    public static event Action<IReadOnlyList<string>>? FilesActivated;

    static List<string> _pending = new();
    static bool _taken;

    /// <summary>The files handed over at launch, once.</summary>
    public static IReadOnlyList<string> TakePendingFiles()
    {
        var files = _pending;
        _pending = new();
        _taken = true;
        return files;
    }

    /// <summary>Called by the platform part with the files the OS handed over.</summary>
    public static void HandOver(IReadOnlyList<string> files)
    {
        if (_taken && FilesActivated is { } activated) activated(files);
        else _pending.AddRange(files);
    }
}
