using Photoport.Engine;

namespace Photoport.Services;

/// <summary>
/// The watch folder (Pro): each supported photo that lands in AppSettings.WatchFolder (and below
/// it when WatchRecursive) is converted with the saved options once it is complete. It runs
/// exactly while Pro, WatchOn and an existing folder hold.
/// </summary>
public static class WatchService
{
    // How often a new file's size is read while it is still being written.
    static readonly TimeSpan Poll = TimeSpan.FromMilliseconds(500);

    static FileSystemWatcher? _watcher;
    static CancellationTokenSource? _cts;
    static string _folder = "";
    static ConvertOptions _options = new();
    // One conversion at a time; the outputs written so far are never picked up as new photos.
    static readonly object ConvertGate = new();
    static readonly HashSet<string> Written = new(StringComparer.OrdinalIgnoreCase);
    static int _converted;

    public static bool IsRunning => _watcher != null;

    // Photos converted successfully during this run of the app.
    public static int Converted => _converted;

    public static event Action<ConvertResult>? FileConverted;

    public static void Sync()
    {
        var folder = AppSettings.WatchFolder;
        bool run = ProManager.IsPro && AppSettings.WatchOn && !string.IsNullOrEmpty(folder) && Directory.Exists(folder);
        if (run && !IsRunning) Start(folder);
        else if (!run && IsRunning) Stop();
    }

    // Picks up a changed folder, subfolder switch or options.
    public static void Restart()
    {
        Stop();
        Sync();
    }

    static void Start(string folder)
    {
        _folder = folder;
        _options = AppSettings.Options.Normalized();
        _cts = new CancellationTokenSource();
        var w = new FileSystemWatcher(folder)
        {
            IncludeSubdirectories = AppSettings.WatchRecursive,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
        };
        // A file renamed into place (a download finishing, a save through a temp name) is new too.
        w.Created += (_, e) => OnNew(e.FullPath);
        w.Renamed += (_, e) => OnNew(e.FullPath);
        w.EnableRaisingEvents = true;
        _watcher = w;
    }

    static void Stop()
    {
        _cts?.Cancel();
        _watcher?.Dispose();
        _watcher = null;
        _cts = null;
    }

    static void OnNew(string path)
    {
        if (!Formats.IsSupported(path) || path.EndsWith(Converter.TempSuffix, StringComparison.OrdinalIgnoreCase)) return;
        if (InOutputFolder(path)) return;
        var (ct, options, root) = (_cts?.Token ?? new CancellationToken(true), _options, _folder);
        _ = Task.Run(() => Process(path, options, root, ct));
    }

    // Inside the output subfolder under the watched folder (only seen when watching subfolders).
    static bool InOutputFolder(string path)
    {
        if (_options.Place != OutputPlace.Subfolder) return false;
        var rel = Path.GetRelativePath(_folder, Path.GetDirectoryName(path) ?? _folder);
        return rel.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .Any(part => string.Equals(part, _options.SubfolderName, StringComparison.OrdinalIgnoreCase));
    }

    static void Process(string path, ConvertOptions options, string root, CancellationToken ct)
    {
        try
        {
            if (!WaitComplete(path, ct)) return;
            ConvertResult r;
            lock (ConvertGate)
            {
                // Checked here, after the wait, because the converter's own rename can be seen
                // before it returns the output's name.
                if (ct.IsCancellationRequested || Written.Contains(path)) return;
                r = Converter.Convert(path, options, root, 0, 1, ct);
                if (r.Output != null) Written.Add(r.Output);
                if (r.State == ItemState.Done) Interlocked.Increment(ref _converted);
            }
            MainThread.BeginInvokeOnMainThread(() => FileConverted?.Invoke(r));
        }
        catch (OperationCanceledException) { }
        // The file went away while it was being waited for.
        catch (IOException) { }
    }

    // Waits until the file's size holds still between two reads and it opens exclusively, so a
    // copy still in progress is not read half-written. False when it disappears or the watcher stops.
    static bool WaitComplete(string path, CancellationToken ct)
    {
        long last = -1;
        while (!ct.WaitHandle.WaitOne(Poll))
        {
            if (!File.Exists(path)) return false;
            long size = new FileInfo(path).Length;
            if (size > 0 && size == last)
            {
                try
                {
                    using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None)) return true;
                }
                catch (IOException) { }
            }
            last = size;
        }
        return false;
    }
}
