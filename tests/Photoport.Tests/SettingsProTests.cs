using System.Diagnostics;
using System.Reflection;
using ImageMagick;
using Microsoft.Maui.Storage;
using Photoport.Headless;
using Photoport.Services;

namespace Photoport.Tests;

/// <summary>Settings, the Pro sheet, recent folders, samples, the watch switch, the review request
/// and screenshot mode, through the program as the README starts it.</summary>
[Collection("app")]
public sealed class SettingsProTests
{
    readonly AppFixture app;

    public SettingsProTests(AppFixture app)
    {
        this.app = app;
        // The program's own stand-ins, as its start hands them in.
        ProManager.Store = app.Host.Store;
        // xUnit builds this class once per test, so the store and license server are set again
        // before every test.
        ProManager.LicenseServer = new LicenseServerStandIn();
        app.Run("key Escape");
    }

    /// <summary>
    /// Writes a real 64×48 gradient image, and Magick.NET picks the format from the path's
    /// extension, so callers pass .png names.
    /// </summary>
    static void Photo(string path) { using var img = new MagickImage("gradient:red-blue", 64, 48); img.Write(path); }

    /// <summary>
    /// Counts review requests among everything said so far, under the same lock the other readers
    /// of app.Said take.
    /// </summary>
    int Reviews() { lock (app.Said) return app.Said.Count(s => s == "[store] review requested"); }

    [Fact]
    public void Settings_shows_Free_restores_nothing_opens_links_and_keeps_switches()
    {
        app.Run("tap Nav_Settings");
        Assert.Contains("\"Free version\"", app.Run("screen"));
        app.Run("tap Settings_Restore");
        Assert.Contains("#Toast \"No purchase found.\"", app.Run("screen"));
        // Each link should add one line starting with "[browser] ", and TakeLast(3) checks that
        // the last three lines said are exactly those three.
        foreach (var id in new[] { "Settings_Manage", "Settings_DefaultApp", "Settings_Privacy" }) app.Run("tap " + id);
        lock (app.Said)
            Assert.Equal(3, app.Said.TakeLast(3).Count(s => s.StartsWith("[browser] ")));

        // The starting value is read first so the test holds whichever way the switch was left,
        // and the second toggle below sets it back.
        bool was = AppSettings.OpenFolderWhenDone;
        app.Run("toggle Settings_OpenWhenDone");
        // Leaving Settings and coming back means the switch shown afterwards reflects the stored
        // value, not only the control's last state.
        app.Run("tap Nav_Library");
        app.Run("tap Nav_Settings");
        Assert.Contains($"#Settings_OpenWhenDone switch {(was ? "off" : "on")}", app.Run("screen"));
        Assert.Equal(!was, AppSettings.OpenFolderWhenDone);
        app.Run("toggle Settings_OpenWhenDone");

        app.Run("tap Settings_ClearCache");
        var screen = app.Run("screen");
        Assert.Contains("#Toast \"Cache cleared\"", screen);
        // After clearing, the size label reads zero bytes.
        Assert.Contains("\"Uses 0 B\"", screen);

        app.Run("tap Settings_GetPro");
        screen = app.Run("screen");
        Assert.Contains("#Pro_Title", screen);
        // Opened from Settings, the sheet has no reason line, unlike when a Pro feature opens it
        // in the watch test.
        Assert.DoesNotContain("#Pro_Reason", screen);
        // Escape reports handled while the sheet is open and closes it.
        Assert.Equal("handled", app.Run("key Escape"));
        Assert.DoesNotContain("#Pro_Title", app.Run("screen"));
    }

    [Fact]
    public void Choosing_Hebrew_rebuilds_the_page_on_Settings_right_to_left()
    {
        app.Run("tap Nav_Settings");
        try
        {
            // The picker's index 0 is the system-language entry, so a language's position in
            // L.Languages is shifted by one, e.g. position 3 would be picker index 4.
            app.Run($"choose Settings_Language {Array.IndexOf(L.Languages, "he") + 1}");
            var screen = app.Run("screen");
            Assert.Contains("#Settings_Language picker: עברית", screen);
            // The page's flow direction is read on the UI thread through Ui.Invoke.
            Assert.Equal(FlowDirection.RightToLeft, app.Host.Ui.Invoke(() => app.Host.Page.FlowDirection));
        }
        finally { app.Run("choose Settings_Language 0"); }
        Assert.Contains("#Settings_Language picker: System language", app.Run("screen"));
        Assert.Equal(FlowDirection.LeftToRight, app.Host.Ui.Invoke(() => app.Host.Page.FlowDirection));
    }

    [Fact]
    public void Seven_taps_on_the_version_ask_a_review_code_which_is_refused()
    {
        app.Run("tap Nav_Settings");
        // Six taps must not open the prompt yet; the seventh does.
        for (int i = 0; i < 6; i++) app.Run("tap Settings_Version");
        Assert.DoesNotContain("#Prompt_Entry", app.Run("screen"));
        app.Run("tap Settings_Version");
        Assert.Contains("\"Review code\"", app.Run("screen"));
        app.Run("type Prompt_Entry PHOTO-2024-REVIEW");
        var screen = app.Run("screen");
        // The code is refused: the prompt closes and the version stays Free.
        Assert.DoesNotContain("#Prompt_Entry", screen);
        Assert.Contains("\"Free version\"", screen);
        Assert.False(ProManager.IsPro);
    }

    [Fact]
    public void Watch_gate_opens_Pro_whose_store_and_key_refuse()
    {
        app.Run("tap Nav_Convert");
        // Without Pro the switch stays off and the Pro sheet opens with the watch reason instead.
        Assert.Equal("off", app.Run("toggle Opt_Watch"));
        Assert.Contains("#Pro_Reason \"Watch folders are part of Pro.\"", app.Run("screen"));
        app.Run("tap Pro_Yearly");
        // The expected refusal text comes from calling the same store purchase directly, so the
        // test doesn't depend on the store's wording.
        var refusal = app.Host.Store.PurchaseAsync(ProYearlyAddOn.StoreId).GetAwaiter().GetResult().message;
        Assert.Contains($"#Pro_Status \"{refusal}\"", app.Run("screen"));
        app.Run("type Pro_Key ABCD-EFGH-1234");
        app.Run("tap Pro_Activate");
        Assert.Contains("#Pro_Status \"This key isn't valid.\"", app.Run("screen"));
        app.Run("tap Pro_Close");
        Assert.DoesNotContain("#Pro_Title", app.Run("screen"));
        Assert.False(ProManager.IsPro || WatchService.IsRunning);
    }

    [Fact]
    public void With_Pro_the_watch_switch_converts_a_new_photo_and_toasts_it()
    {
        var dir = app.Folder("watch4");
        var old = AppSettings.WatchFolder;
        // Pro is granted first; otherwise the switch would open the Pro sheet as in the previous
        // test.
        SetPro(true);
        try
        {
            app.Run("tap Nav_Convert");
            // The folder is queued before the tap so the folder prompt it raises receives it.
            app.Answers.Enqueue(dir);
            app.Run("tap Opt_WatchFolder");
            Assert.Equal("on", app.Run("toggle Opt_Watch"));
            Photo(Path.Combine(dir, "arrived.png"));
            // Polls the screen every 200 ms for up to 30 seconds; the loop ends either way, so the
            // elapsed-time assert below is what fails on a timeout.
            var sw = Stopwatch.StartNew();
            while (!app.Run("screen").Contains("#Toast \"Converted arrived.jpg\"") && sw.Elapsed.TotalSeconds < 30) Thread.Sleep(200);
            // The converted copy lands in a Converted subfolder of the watched folder, with a .jpg
            // extension.
            Assert.True(File.Exists(Path.Combine(dir, "Converted", "arrived.jpg")));
            Assert.True(sw.Elapsed.TotalSeconds < 30);
            Assert.Equal("off", app.Run("toggle Opt_Watch"));
            Assert.False(WatchService.IsRunning);
        }
        finally
        {
            // Settings are reset directly, not through the switch, so cleanup also works when an
            // assert failed midway.
            AppSettings.WatchOn = false;
            AppSettings.WatchFolder = old;
            SetPro(false);
        }
    }

    /// <summary>
    /// Sets the fake store's ownership, reruns the launch check so ProManager reads it, then waits
    /// up to five seconds for the UI to settle.
    /// </summary>
    void SetPro(bool owned)
    {
        app.Host.Store.Owned = owned;
        ProManager.RefreshAtLaunchAsync().GetAwaiter().GetResult();
        app.Host.Ui.WaitIdle(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public void Recent_folders_offer_those_opened_and_open_the_chosen_one()
    {
        var a = app.Folder("recentA"); var b = app.Folder("recentB");
        Photo(Path.Combine(a, "a.png")); Photo(Path.Combine(b, "b.png"));
        // The settings file as found, put back after (the recent list has no way to shorten it).
        var file = Path.Combine(FileSystem.AppDataDirectory, "settings.json");
        var saved = File.Exists(file) ? File.ReadAllText(file) : null;
        try
        {
            app.Run("tap Nav_Library");
            // Opening a, then b, adds both folders to the recent list, b last.
            foreach (var d in new[] { a, b }) { app.Answers.Enqueue(d); app.Run("tap Lib_OpenFolder"); }
            app.Answers.Enqueue("2");       // most recent first: b, a
            app.Run("tap Lib_Recent");
            var screen = app.Run("screen");
            Assert.Contains($"\"{a}\"", screen);
            Assert.Contains("a.png", screen);
        }
        finally
        {
            if (saved is null) File.Delete(file); else File.WriteAllText(file, saved);
            // Clears AppSettings' private static cache by reflection so the next read loads the
            // restored file instead of the list still held in memory.
            typeof(AppSettings).GetField("_data", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
        }
    }

    // Drops the files into an emptied queue and converts them.
    void Batch(IEnumerable<string> files)
    {
        app.Run("tap Nav_Convert");
        // The confirmation is answered only when the clear tap reports ok.
        if (app.Run("tap Convert_Clear") == "ok") app.Run("tap Confirm_Yes");
        app.Run("drop " + string.Join(' ', files));
        app.Run("tap Convert_Start");
    }

    // Only a batch of three or more with no failure asks for a review, and only the first.
    [Fact]
    public void A_good_batch_of_three_asks_for_a_review_once()
    {
        var dir = app.Folder("review4");
        // Eleven good photos are split 2 + 3 + 3 + 3 across four batches.
        var good = Enumerable.Range(1, 11).Select(i => Path.Combine(dir, $"r{i}.png")).ToList();
        good.ForEach(Photo);
        var broken = Path.Combine(dir, "broken.jpg");
        File.WriteAllText(broken, "not a photo");
        bool asked = AppSettings.ReviewAsked;
        // The flag is cleared so the first qualifying batch can ask, and its old value returns in
        // finally.
        AppSettings.ReviewAsked = false;
        // Earlier tests' requests stay in app.Said, so counts are compared to this baseline.
        int before = Reviews();
        try
        {
            // Two photos are too few to ask.
            Batch(good.Take(2));
            // Three good photos plus one that fails: no request.
            Batch(good.Skip(2).Take(3).Append(broken));
            Assert.Equal(before, Reviews());
            // Three good with none failing: the first request.
            Batch(good.Skip(5).Take(3));
            Assert.Equal(before + 1, Reviews());
            // Already asked, so these three add no second request.
            Batch(good.Skip(8));
            Assert.Equal(before + 1, Reviews());
            // All 2 + 3 + 3 + 3 = 11 good photos converted; the broken file adds no output.
            Assert.Equal(11, Directory.GetFiles(Path.Combine(dir, "Converted")).Length);
        }
        finally { AppSettings.ReviewAsked = asked; }
    }

    [Fact]
    public void A_fresh_start_has_no_recent_folders_and_samples_open_with_a_heic()
    {
        // Commands for the separate program are joined with '|' and run in order.
        var output = AppFixture.StartProgram("tap Lib_Recent|screen|tap Lib_EmptySample|screen");
        Assert.Contains("#Toast \"No recent folders yet\"", output);
        Assert.Contains("[#Harbor.heic Harbor.heic]", output);
        Assert.Matches("#Lib_Status \"4 photos", output);
    }

    /// <summary>
    /// The third argument checks number formatting: a decimal comma for de and fr, a point for en,
    /// showing the culture took effect.
    /// </summary>
    [Theory]
    [InlineData("de viewer", "#Viewer_Name \"Harbor.heic\"", @"#Lib_Status ""4 photos · \d+,\d KB""")]
    [InlineData("fr convert", "#Convert_Count", @"#Convert_Count ""4 photos · \d+,\d KB""")]
    [InlineData("en pro", "#Pro_Title", @"#Lib_Status ""4 photos · \d+\.\d KB""")]
    public void Screenshot_mode_starts_in_its_culture_on_its_page_with_the_samples(string flag, string page, string culture)
    {
        var output = AppFixture.StartProgram("screen", flag);
        Assert.Contains(page, output);
        Assert.Matches(culture, output);
    }
}
