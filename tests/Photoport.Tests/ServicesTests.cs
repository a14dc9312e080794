using System.Reflection;
using ImageMagick;
using Photoport.Engine;
using Photoport.Headless;
using Photoport.Services;

namespace Photoport.Tests;

// The Services tests share the started program's static settings, store and watcher.
[Collection("app")]
public sealed class ServicesTests : IDisposable
{
    readonly HeadlessHost _host;

    public ServicesTests(AppFixture fixture)
    {
        _host = fixture.Host;
        ProManager.Store = _host.Store;
        ProManager.LicenseServer = new LicenseServerStandIn();
    }

    // Back to Free with the watcher off, as the program starts.
    public void Dispose()
    {
        ProManager.Store = _host.Store;
        ProManager.LicenseServer = new LicenseServerStandIn();
        AppSettings.WatchOn = false;
        SetPro(false);
        Sync();
    }

    // The store stand-in is set owned only by this call of the test's own; the launch refresh
    // then reads it, as at a start.
    void SetPro(bool owned)
    {
        _host.Store.Owned = owned;
        ProManager.RefreshAtLaunchAsync().GetAwaiter().GetResult();
        _host.Ui.WaitIdle(TimeSpan.FromSeconds(5));
    }

    // The program syncs the watcher on its UI thread.
    bool Sync() => _host.Ui.Invoke(() => { WatchService.Sync(); return WatchService.IsRunning; });

    static string NewDir()
    {
        var d = Path.Combine(Path.GetTempPath(), "photoport-watch-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    [Fact]
    public void Settings_come_back_from_the_json_file_after_a_restart()
    {
        var o = AppSettings.Options;
        o.Format = OutFormat.Webp;
        o.Quality = 70;
        o.SubfolderName = "Out";
        AppSettings.Options = o;
        o.Quality = 10;     // the caller's copy changed after saving stays the caller's
        AppSettings.UiLanguage = "de";
        AppSettings.LibrarySort = 2;
        AppSettings.WatchRecursive = true;
        AppSettings.RememberFolder("/photos/a");
        AppSettings.RememberFolder("/photos/b");
        AppSettings.RememberFolder("/Photos/A");

        // A restart: the loaded settings are dropped and read again from the file.
        typeof(AppSettings).GetField("_data", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);

        var back = AppSettings.Options;
        Assert.Equal((OutFormat.Webp, 70, "Out"), (back.Format, back.Quality, back.SubfolderName));
        Assert.Equal(("de", 2, true), (AppSettings.UiLanguage, AppSettings.LibrarySort, AppSettings.WatchRecursive));
        Assert.Equal(new[] { "/Photos/A", "/photos/b" }, AppSettings.RecentFolders.Take(2));
        AppSettings.Options = new ConvertOptions();
        AppSettings.WatchRecursive = false;
        AppSettings.UiLanguage = "";
    }

    [Fact]
    public void Samples_hold_the_librarys_kinds_with_a_readable_heic()
    {
        var dir = DemoData.PrepareFolder()!;
        Assert.Equal(new[] { ".heic", ".jpg", ".png", ".webp" },
            Directory.GetFiles(dir).Select(f => Path.GetExtension(f).ToLowerInvariant()).Order());
        using var heic = new MagickImage(Path.Combine(dir, "Harbor.heic"));
        Assert.Equal(320u, heic.Width);
    }

    sealed class RecordingStore : IStoreService
    {
        public string? Asked;
        public Task<bool> IsProOwnedAsync() => Task.FromResult(false);
        public Task<(bool ok, string message)> PurchaseAsync(string storeId)
        {
            Asked = storeId;
            return Task.FromResult((false, "declined"));
        }
    }

    [Theory]
    [InlineData(true, ProYearlyAddOn.StoreId)]
    [InlineData(false, ProAddOn.StoreId)]
    public async Task Buying_asks_the_chosen_tier_and_a_refusal_leaves_Free(bool yearly, string storeId)
    {
        var store = new RecordingStore();
        ProManager.Store = store;
        Assert.Equal((false, "declined"), await ProManager.PurchaseAsync(yearly));
        Assert.Equal(storeId, store.Asked);
        Assert.False(ProManager.IsPro);
    }

    [Fact]
    public async Task Without_the_store_owning_Pro_restore_and_launch_stay_Free()
    {
        await ProManager.RefreshAtLaunchAsync();
        Assert.False(await ProManager.RestoreAsync());
        ProManager.Store = null;     // nothing handed in
        Assert.False(await ProManager.RestoreAsync());
        Assert.False(ProManager.IsPro);
    }

    sealed class CountingServer : ILicenseServer
    {
        public int Asked;
        public bool Verify(string key) { Asked++; return false; }
    }

    // An empty key never reaches the server; any other goes to it, and its refusal stands.
    [Theory]
    [InlineData(null, 0)]
    [InlineData("  ", 0)]
    [InlineData("ABCD-EFGH-1234-5678", 1)]
    public void Keys_and_review_codes_are_refused(string? key, int asked)
    {
        var server = new CountingServer();
        ProManager.LicenseServer = server;
        Assert.False(ProManager.ActivateKey(key));
        Assert.False(ReviewUnlock.TryUnlock(key));
        Assert.Equal(2 * asked, server.Asked);
        ProManager.LicenseServer = null;
        Assert.False(ProManager.ActivateKey(key));
        Assert.False(ProManager.IsPro);
    }

    [Theory]
    [InlineData(false, true, true, false)]
    [InlineData(true, false, true, false)]
    [InlineData(true, true, false, false)]
    [InlineData(true, true, true, true)]
    public void Watch_runs_exactly_while_Pro_the_switch_and_the_folder_hold(bool pro, bool on, bool exists, bool runs)
    {
        var dir = NewDir();
        AppSettings.WatchFolder = exists ? dir : Path.Combine(dir, "gone");
        AppSettings.WatchOn = on;
        SetPro(pro);
        Assert.Equal(runs, Sync());
        // Losing any one of them stops it.
        SetPro(false);
        Assert.False(Sync());
    }

    [Fact]
    public void Watch_converts_a_new_photo_once_and_leaves_its_own_output_alone()
    {
        var dir = NewDir();
        // The output lands in the watched folder itself, where the watcher sees it arrive.
        AppSettings.Options = new ConvertOptions { Place = OutputPlace.SameFolder };
        AppSettings.WatchFolder = dir;
        AppSettings.WatchOn = true;
        SetPro(true);
        Assert.True(Sync());
        int before = WatchService.Converted;

        using (var img = new MagickImage("gradient:red-blue", 64, 48)) img.Write(Path.Combine(dir, "new.png"));
        for (int i = 0; i < 200 && WatchService.Converted == before; i++) Thread.Sleep(100);
        Thread.Sleep(2000);     // time to see, and leave, its own output

        Assert.Equal(before + 1, WatchService.Converted);
        Assert.Equal(new[] { "new.jpg", "new.png" }, Directory.GetFiles(dir).Select(Path.GetFileName).Order());
        AppSettings.WatchOn = false;
        Assert.False(Sync());
        AppSettings.Options = new ConvertOptions();
    }
}
