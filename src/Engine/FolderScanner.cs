namespace Photoport.Engine;

// Lists the supported photos of a folder, for the library and the queue.
public static class FolderScanner
{
    // The library notes the limit; past it the scan stops.
    public const int MaxFiles = 20_000;

    // skip names the output subfolder, at any depth, so earlier outputs are not
    // picked up again; the converter's temp files are never listed.
    public static List<PhotoFile> Scan(string folder, bool recursive = false, CancellationToken ct = default, string? skip = null)
    {
        var found = new List<PhotoFile>();
        var opts = new EnumerationOptions { IgnoreInaccessible = true, RecurseSubdirectories = false };
        var dirs = new Stack<DirectoryInfo>();
        dirs.Push(new DirectoryInfo(folder));
        while (dirs.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var dir = dirs.Pop();
            foreach (var f in dir.EnumerateFiles("*", opts))
            {
                if (f.Name.EndsWith(Converter.TempSuffix, StringComparison.OrdinalIgnoreCase) || !Formats.IsSupported(f.Name)) continue;
                found.Add(new PhotoFile(f.FullName, f.Name, f.Length, f.LastWriteTime));
                if (found.Count >= MaxFiles) return found;
            }
            if (!recursive) continue;
            foreach (var d in dir.EnumerateDirectories("*", opts))
                if (string.IsNullOrEmpty(skip) || !string.Equals(d.Name, skip, StringComparison.OrdinalIgnoreCase))
                    dirs.Push(d);
        }
        return found;
    }

    // Ties fall back to the name, so a list never reorders between two scans.
    public static List<PhotoFile> Sort(IEnumerable<PhotoFile> files, SortOrder order)
    {
        var byName = StringComparer.OrdinalIgnoreCase;
        return order switch
        {
            SortOrder.NewestFirst => files.OrderByDescending(f => f.Modified).ThenBy(f => f.Name, byName).ToList(),
            SortOrder.OldestFirst => files.OrderBy(f => f.Modified).ThenBy(f => f.Name, byName).ToList(),
            SortOrder.Largest => files.OrderByDescending(f => f.Bytes).ThenBy(f => f.Name, byName).ToList(),
            _ => files.OrderBy(f => f.Name, byName).ThenBy(f => f.Path, byName).ToList(),
        };
    }
}
