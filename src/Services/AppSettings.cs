using System.Text.Json;
using Microsoft.Maui.Storage;
using Photoport.Engine;

namespace Photoport.Services;

/// <summary>
/// The user's choices, kept across runs in settings.json in the app's data folder. The file is
/// read on first use and written again on every change.
/// </summary>
public static class AppSettings
{
    // How many folders the library's recent list keeps.
    const int MaxRecent = 10;

    sealed class Data
    {
        public string UiLanguage { get; set; } = "";   // "" = follow the system
        public bool ReviewAsked { get; set; }
        public int LibraryFilter { get; set; }          // index of Formats.Kind
        public int LibrarySort { get; set; }            // index of SortOrder
        public string LibraryFolder { get; set; } = "";
        public List<string> RecentFolders { get; set; } = new();
        public bool LibraryRecursive { get; set; }
        public bool AddFolderRecursive { get; set; }
        public bool OpenFolderWhenDone { get; set; }
        public bool PdfCombine { get; set; }
        public bool WatchOn { get; set; }
        public string WatchFolder { get; set; } = "";
        public bool WatchRecursive { get; set; }
        public ConvertOptions Options { get; set; } = new();
    }

    static readonly object Gate = new();
    static Data? _data;

    static string FilePath => Path.Combine(FileSystem.AppDataDirectory, "settings.json");

    static T Get<T>(Func<Data, T> read)
    {
        lock (Gate) return read(_data ??= Load());
    }

    static void Set(Action<Data> change)
    {
        lock (Gate)
        {
            change(_data ??= Load());
            // A failed write keeps the change for this run only.
            try
            {
                Directory.CreateDirectory(FileSystem.AppDataDirectory);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(_data));
            }
            catch { }
        }
    }

    // A missing or unreadable file starts from the defaults.
    static Data Load()
    {
        try { return JsonSerializer.Deserialize<Data>(File.ReadAllText(FilePath)) ?? new(); }
        catch { return new(); }
    }

    public static string UiLanguage { get => Get(d => d.UiLanguage); set => Set(d => d.UiLanguage = value); }
    public static bool ReviewAsked { get => Get(d => d.ReviewAsked); set => Set(d => d.ReviewAsked = value); }
    public static int LibraryFilter { get => Get(d => d.LibraryFilter); set => Set(d => d.LibraryFilter = value); }
    public static int LibrarySort { get => Get(d => d.LibrarySort); set => Set(d => d.LibrarySort = value); }
    public static string LibraryFolder { get => Get(d => d.LibraryFolder); set => Set(d => d.LibraryFolder = value); }
    public static bool LibraryRecursive { get => Get(d => d.LibraryRecursive); set => Set(d => d.LibraryRecursive = value); }
    public static bool AddFolderRecursive { get => Get(d => d.AddFolderRecursive); set => Set(d => d.AddFolderRecursive = value); }
    public static bool OpenFolderWhenDone { get => Get(d => d.OpenFolderWhenDone); set => Set(d => d.OpenFolderWhenDone = value); }
    public static bool PdfCombine { get => Get(d => d.PdfCombine); set => Set(d => d.PdfCombine = value); }
    public static bool WatchOn { get => Get(d => d.WatchOn); set => Set(d => d.WatchOn = value); }
    public static string WatchFolder { get => Get(d => d.WatchFolder); set => Set(d => d.WatchFolder = value); }
    public static bool WatchRecursive { get => Get(d => d.WatchRecursive); set => Set(d => d.WatchRecursive = value); }

    // Copies both ways, so a caller changing its options object changes nothing stored until it
    // sets them again.
    public static ConvertOptions Options { get => Get(d => d.Options.Clone()); set => Set(d => d.Options = value.Clone()); }

    // Most recent first.
    public static IReadOnlyList<string> RecentFolders => Get(d => d.RecentFolders.ToList());

    // Moves the folder to the front of the recent list (Windows paths ignore case).
    public static void RememberFolder(string folder) => Set(d =>
    {
        d.RecentFolders.RemoveAll(f => string.Equals(f, folder, StringComparison.OrdinalIgnoreCase));
        d.RecentFolders.Insert(0, folder);
        if (d.RecentFolders.Count > MaxRecent) d.RecentFolders.RemoveRange(MaxRecent, d.RecentFolders.Count - MaxRecent);
    });
}
