using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Photoport.Engine;

/// Thumbnails as plain JPEG files, due to the smaller size (vs PNG) and better compatibility than WebP.
/// Keyed by path + size + mtime, so a changed file gets a fresh thumb.
/// Bounded: trimmed by age beyond MaxBytes.
public sealed class ThumbCache
{
    public const int Edge = 320;
    private const long MaxBytes = 400L << 20;    // a work session is a few hundred MB of grids

    private readonly string _dir;
    private readonly SemaphoreSlim _work = new(Math.Clamp(Environment.ProcessorCount / 2, 1, 4));  // HEIF decode hogs cores
    private readonly ConcurrentDictionary<string, Task<string?>> _inflight = new();               // same file, one decode
    private int _writes;

    public ThumbCache(string cacheRoot)
    {
        _dir = Path.Combine(cacheRoot, "thumbs");
        try { Directory.CreateDirectory(_dir); } catch { }
    }

    /// The cached path if it exists, else null — synchronous, for the thumbnail loaders' fast path.
    public string? Peek(string path, long bytes, DateTime modified)
    {
        var file = FileFor(path, bytes, modified);
        return File.Exists(file) ? file : null;
    }

    /// Cached thumb's path, decoding if needed. Null when undecodable (bad file).
    /// Concurrent callers for the same file share one decode.
    public Task<string?> GetAsync(string path, long bytes, DateTime modified, CancellationToken ct)
    {
        var file = FileFor(path, bytes, modified);
        if (File.Exists(file)) return Task.FromResult<string?>(file);
        // The in-flight map is keyed by the target file, so concurrent callers share one task; the
        // first caller's token governs it.
        var task = _inflight.GetOrAdd(file, _ => MakeAsync(path, file, ct));
        // A task that finished before it was stored (an already-cancelled token) ran its cleanup
        // too early, so it is taken out here, and only if it is still the one stored.
        if (task.IsCompleted) _inflight.TryRemove(KeyValuePair.Create(file, task));
        return task;
    }

    private async Task<string?> MakeAsync(string path, string file, CancellationToken ct)
    {
        try
        {
            await _work.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // Another decode of this file may have finished while this one waited on the
                // semaphore.
                if (File.Exists(file)) return file;         // lost the race to a sibling
                ct.ThrowIfCancellationRequested();
                byte[] jpg = await Task.Run(() => Decoder.Thumbnail(path, Edge), ct).ConfigureAwait(false);
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                Converter.WriteAtomic(file, jpg);           // temp+rename: no half-read thumbs
                // Trim runs only every 200th write, in the background, so normal writes never pay
                // for a directory scan.
                if (Interlocked.Increment(ref _writes) % 200 == 0) _ = Task.Run(Trim);
                return file;
            }
            finally { _work.Release(); }
        }
        catch { return null; }
        finally { _inflight.TryRemove(file, out _); }
    }

    private string FileFor(string path, long bytes, DateTime modified)
    {
        // Path is lower-cased, so paths differing only in case share one thumb; a change of size,
        // mtime or Edge changes the key.
        string key = $"{path.ToLowerInvariant()}|{bytes}|{modified.Ticks}|{Edge}";
        string h = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(key))).ToLowerInvariant();
        // The first two hex characters form a subfolder, spreading files over up to 256
        // directories.
        return Path.Combine(_dir, h[..2], h + ".jpg");
    }

    public long SizeBytes()
    {
        try { return new DirectoryInfo(_dir).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length); }
        catch { return 0; }
    }

    public void Clear()
    {
        // Only subfolders are removed; the thumbs directory itself stays for later writes.
        try { foreach (var d in Directory.EnumerateDirectories(_dir)) Directory.Delete(d, true); } catch { }
    }

    /// LRU by mtime down to 80% of the cap. Runs off the main thread, best effort.
    public void Trim()
    {
        try
        {
            var files = new DirectoryInfo(_dir).EnumerateFiles("*.jpg", SearchOption.AllDirectories)
                        .OrderBy(f => f.LastWriteTimeUtc).ToList();
            long total = files.Sum(f => f.Length);
            foreach (var f in files)
            {
                // Trimming stops at 80% of the cap, leaving headroom so it doesn't rerun after a
                // few writes.
                if (total <= MaxBytes * 8 / 10) break;
                total -= f.Length;
                try { f.Delete(); } catch { }
            }
        }
        catch { }
    }
}
