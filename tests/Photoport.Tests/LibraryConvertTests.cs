/*
 * Drives the started program through AppFixture's text commands (tap, choose, toggle, key, menu,
 * screen) and checks both the screen dumps it returns and the files written to disk. Pickers are
 * answered in advance: a path queued on app.Answers is taken by the next tap that opens a picker,
 * and several files can go in one answer joined by |. Tests share one program through the app
 * collection, so each test starts and ends with Reset, and Dispose puts back what a test may have
 * changed.
 */
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Photoport.Engine;
using Photoport.Services;

namespace Photoport.Tests;

/// <summary>The library, select mode, the queue, a run, PDF and the free limits, through the program.</summary>
[Collection("app")]
public sealed class LibraryConvertTests : IDisposable
{
    readonly AppFixture app;
    /// <summary>
    /// These values are read once at construction, before any test changes them, so Dispose can
    /// restore the library's filter and sort.
    /// </summary>
    readonly (int filter, int sort) _lib = (AppSettings.LibraryFilter, AppSettings.LibrarySort);

    public LibraryConvertTests(AppFixture fixture)
    {
        app = fixture;
        // Clearing here as well means a test starts from an empty queue even if an earlier test
        // left rows behind.
        Reset();
    }

    // The queue empty, Free, JPEG, the library's choices as found and an empty folder open.
    public void Dispose()
    {
        Reset();
        // Format chips are picked only as Pro, so JPEG (chip 0) is restored only when another
        // format is set, which avoids two Pro round trips.
        if (AppSettings.Options.Format != OutFormat.Jpeg) Format(0);
        app.Run("tap Nav_Library");
        app.Run($"tap Lib_Filter_{_lib.filter}");
        app.Run($"choose Lib_Sort {_lib.sort}");
        // Lib_Subfolders toggles, so it is tapped only to turn subfolders off.
        if (AppSettings.LibraryRecursive) app.Run("tap Lib_Subfolders");
        // A fresh empty folder each time leaves the library showing nothing for the next test.
        app.Answers.Enqueue(app.Folder("empty-" + Guid.NewGuid().ToString("N")));
        app.Run("tap Lib_OpenFolder");
    }

    void Reset()
    {
        // Two Escapes back out of what a test left open, such as a dialog, the viewer or select
        // mode, before the queue is cleared.
        app.Run("key Escape");
        app.Run("key Escape");
        app.Run("tap Nav_Convert");
        // Clear answers ok only when it acted and asks for confirmation, so Confirm_Yes is tapped
        // only in that case.
        if (app.Run("tap Convert_Clear") == "ok") app.Run("tap Confirm_Yes");
    }

    // Only this call sets the store stand-in owned; the launch refresh reads it.
    void Pro(bool owned)
    {
        app.Host.Store.Owned = owned;
        // Blocks on the refresh, then waits up to five seconds for the UI thread to settle, so
        // screens read afterwards show the new state.
        ProManager.RefreshAtLaunchAsync().GetAwaiter().GetResult();
        app.Host.Ui.WaitIdle(TimeSpan.FromSeconds(5));
    }

    // Picks a format chip as a Pro user, then goes back to Free.
    void Format(int chip)
    {
        Pro(true);
        app.Run("tap Nav_Convert");
        app.Run($"tap Opt_Format_{chip}");
        Pro(false);
    }

    // a.heic (the HEIC sample), b.jpg, c.png and d.webp, each a day older than the one before; sub/e.jpg.
    string Photos(string name, [CallerFilePath] string here = "")
    {
        // Six GUID characters keep folders from different tests and runs apart.
        var dir = app.Folder(name + Guid.NewGuid().ToString("N")[..6]);
        File.Copy(Path.Combine(Path.GetDirectoryName(here)!, "data", "small.heic"), Path.Combine(dir, "a.heic"));
        string[] files = ["a.heic", "b.jpg", "c.png", "d.webp"];
        for (int i = 0; i < files.Length; i++)
        {
            var f = Path.Combine(dir, files[i]);
            // a.heic is the copied sample; the other three files are written at 64 by 48.
            if (i > 0) Kit.Image(f, 64, 48);
            File.SetLastWriteTime(f, new DateTime(2024, 5, 10).AddDays(-i));
        }
        // sub/e.jpg appears only with subfolders on, and notes.txt is never listed.
        Kit.Image(Path.Combine(dir, "sub", "e.jpg"));
        File.WriteAllText(Path.Combine(dir, "notes.txt"), "x");
        return dir;
    }

    // The library on All, without subfolders, showing dir.
    void Library(string dir)
    {
        app.Run("tap Nav_Library");
        app.Run("tap Lib_Filter_0");
        if (AppSettings.LibraryRecursive) app.Run("tap Lib_Subfolders");
        app.Answers.Enqueue(dir);
        app.Run("tap Lib_OpenFolder");
    }

    string Add(string dir)
    {
        app.Answers.Enqueue(dir);
        app.Run("tap Convert_AddFolder");
        return app.Run("screen");
    }

    // The photo names a screen lists, in its order.
    static string[] Names(string screen) =>
        Regex.Matches(screen, @"""(\w+\.(heic|jpg|png|webp))""").Select(m => m.Groups[1].Value).ToArray();

    /// <summary>
    /// Counts finished rows, which are quoted texts that begin with a check mark and a space.
    /// </summary>
    static int Done(string screen) => Regex.Matches(screen, "\"✓ ").Count;

    [Fact]
    public void LibraryShowsAFolderFiltersSortsRemembersAndRescans()
    {
        var dir = Photos("lib");
        Library(dir);
        app.Run("choose Lib_Sort 2");
        var s = app.Run("screen");
        // Four photos are listed: e.jpg is in a subfolder and notes.txt is not a photo.
        Assert.Contains("#Lib_Status \"4 photos · ", s);
        Assert.Equal(["a.heic", "b.jpg", "c.png", "d.webp"], Names(s));
        foreach (var badge in new[] { "HEIC", "JPG", "PNG", "WEBP" }) Assert.Contains($"\"{badge}\"", s);
        var thumbs = Regex.Matches(s, @"image (\S+)").Select(m => m.Groups[1].Value).ToList();
        Assert.Equal(4, thumbs.Count);
        // Each tile's image is a cached thumbnail file that already exists under a thumbs folder.
        Assert.All(thumbs, t => Assert.True(File.Exists(t) && t.Contains("thumbs")));

        // Sort 1 puts d first, the oldest file by write time.
        app.Run("choose Lib_Sort 1");
        Assert.Equal(["d.webp", "c.png", "b.jpg", "a.heic"], Names(app.Run("screen")));
        // Filter 1 keeps only the HEIC, and filter 2 matches none of the four.
        app.Run("tap Lib_Filter_1");
        Assert.Equal(["a.heic"], Names(app.Run("screen")));
        app.Run("tap Lib_Filter_2");
        Assert.Contains("\"Nothing matches\"", app.Run("screen"));
        // Filter and sort are saved as soon as they are picked.
        Assert.Equal((2, 1), (AppSettings.LibraryFilter, AppSettings.LibrarySort));
        app.Run("tap Lib_Filter_0");

        // Subfolders add e.jpg for five photos; F5 and Lib_Refresh each rescan and pick up the
        // file written just before.
        app.Run("tap Lib_Subfolders");
        Assert.Contains("#Lib_Status \"5 photos · ", app.Run("screen"));
        Kit.Image(Path.Combine(dir, "f.png"));
        app.Run("key F5");
        Assert.Contains("#Lib_Status \"6 photos · ", app.Run("screen"));
        Kit.Image(Path.Combine(dir, "g.png"));
        app.Run("tap Lib_Refresh");
        Assert.Contains("#Lib_Status \"7 photos · ", app.Run("screen"));

        // Two files go in one answer: notes.txt is dropped, so one file opens.
        app.Answers.Enqueue($"{dir}/b.jpg|{dir}/notes.txt");
        app.Run("tap Lib_OpenFiles");
        s = app.Run("screen");
        Assert.Contains("\"1 file opened\"", s);
        Assert.Contains("#Lib_Status \"1 photo · ", s);
        // A folder with no photos shows the empty state.
        app.Answers.Enqueue(app.Folder("none"));
        app.Run("tap Lib_OpenFolder");
        Assert.Contains("\"No photos here\"", app.Run("screen"));
    }

    [Fact]
    public void SelectModeQueuesTheChosenTilesAndTheTileMenuActs()
    {
        var dir = Photos("select");
        Library(dir);
        app.Run("tap Lib_Select");
        // Convert selected stays disabled until a tile is picked.
        Assert.Contains("[#Lib_ConvertSelected Convert selected] (disabled)", app.Run("screen"));
        app.Run("tap b.jpg");
        app.Run("tap c.png");
        Assert.Contains("\"2 selected\"", app.Run("screen"));
        // Select all picks all four tiles, and a second tap clears the selection again.
        app.Run("tap Lib_SelectAll");
        Assert.Contains("\"4 selected\"", app.Run("screen"));
        app.Run("tap Lib_SelectAll");
        Assert.Contains("\"Click photos to select them\"", app.Run("screen"));
        app.Run("key Escape");
        Assert.Contains("[#Lib_Select Select]", app.Run("screen"));
        // Outside select mode, Ctrl+A is handled and enters select mode with every tile selected.
        Assert.Equal("handled", app.Run("key Ctrl+A"));
        Assert.Contains("\"4 selected\"", app.Run("screen"));
        // Tapping a.heic and c.png deselects them, so only b.jpg and d.webp are queued.
        app.Run("tap a.heic");
        app.Run("tap c.png");
        app.Run("tap Lib_ConvertSelected");
        var s = app.Run("screen");
        Assert.Contains("#Convert_Count \"2 photos · ", s);
        Assert.Equal(["b.jpg", "d.webp"], Names(s));

        app.Run("tap Nav_Library");
        app.Run("menu c.png Show in folder");
        // Opening the file manager is recorded in app.Said.
        Assert.Contains("[explorer] " + Path.Combine(dir, "c.png"), app.Said);
        app.Run("menu c.png Open");
        Assert.Contains("#Viewer_Name \"c.png\"", app.Run("screen"));
        app.Run("key Escape");
        // The menu's Convert adds c.png to the two photos already queued.
        app.Run("menu c.png Convert");
        Assert.Contains("#Convert_Count \"3 photos · ", app.Run("screen"));
    }

    [Fact]
    public void QueueAddsFilesAndFoldersOnceRemovesAndClearsAfterAsking()
    {
        var dir = Photos("queue");
        // An old output in Converted must not be picked up by the folder add.
        Kit.Image(Path.Combine(dir, "Converted", "old.jpg"));
        app.Answers.Enqueue($"{dir}/b.jpg|{dir}/notes.txt");
        app.Run("tap Convert_AddFiles");
        Assert.Contains("#Toast \"1 photo added · 1 file not supported\"", app.Run("screen"));
        var recursive = AppSettings.AddFolderRecursive;
        // Subfolders are turned on only for this add, and the setting is put back afterwards.
        if (!recursive) app.Run("toggle Opt_AddRecursive");
        var s = Add(dir);
        if (!recursive) app.Run("toggle Opt_AddRecursive");
        // Five rows are shown but only four are added: b.jpg was already queued and is not added
        // twice, and it keeps first place.
        Assert.Contains("#Toast \"4 photos added\"", s);
        Assert.Equal(["b.jpg", "a.heic", "c.png", "d.webp", "e.jpg"], Names(s));
        Assert.Contains($"\"{Path.Combine(dir, "sub")}\"", s);
        // Each of the five rows shows a cached thumbnail.
        Assert.Equal(5, Regex.Matches(s, @"image \S+thumbs").Count);

        // Queue_Remove takes one row off the queue.
        app.Run("tap Queue_Remove");
        Assert.Contains("#Convert_Count \"4 photos · ", app.Run("screen"));
        app.Run("tap Convert_Clear");
        Assert.Contains("\"Remove all photos from the list?\"", app.Run("screen"));
        // Answering no keeps all four rows.
        app.Run("tap Confirm_No");
        Assert.Contains("#Convert_Count \"4 photos · ", app.Run("screen"));
        app.Run("tap Convert_Clear");
        app.Run("tap Confirm_Yes");
        Assert.Contains("#Convert_Count \"No photos\"", app.Run("screen"));
    }

    [Fact]
    public void RunConvertsEachRowAnUnreadableOneFailsAloneAndStaysAfterClearingDone()
    {
        var dir = Photos("run");
        // A text file with a .jpg name passes the scan but cannot be decoded.
        File.WriteAllText(Path.Combine(dir, "bad.jpg"), "not a photo");
        Add(dir);
        app.Run("tap Convert_Start");
        var s = app.Run("screen");
        // Four rows finish and bad.jpg fails without stopping the others; each output is a JPEG
        // named after its source.
        Assert.Equal(4, Done(s));
        Assert.Contains("\"Can't read this photo\"", s);
        Assert.Contains("#Convert_Result \"4 photos converted · 1 failed", s);
        Assert.Equal(["a.jpg", "b.jpg", "c.jpg", "d.jpg"],
            Directory.GetFiles(Path.Combine(dir, "Converted")).Select(Path.GetFileName).Order());
        app.Run("tap Convert_OpenFolder");
        Assert.Contains("[explorer] " + Path.Combine(dir, "Converted"), app.Said);
        // Clearing the done rows leaves only the failed one.
        app.Run("tap Convert_ClearDone");
        s = app.Run("screen");
        Assert.Contains("#Convert_Count \"1 photo · ", s);
        Assert.Equal(["bad.jpg"], Names(s));
    }

    [Fact]
    public async Task CancelStopsTheRunAndLeavesTheRestWaiting()
    {
        var dir = app.Folder("cancel" + Guid.NewGuid().ToString("N")[..6]);
        Kit.Image(Path.Combine(dir, "p1.jpg"));
        // The four large noise images take long enough to convert that Cancel lands mid-run, while
        // p1 is small.
        for (int i = 2; i <= 5; i++) using (var big = Kit.Noise(2400, 1800)) big.Write(Path.Combine(dir, $"p{i}.jpg"));
        Add(dir);
        // Start runs on a worker task so this thread can watch progress and tap Cancel while the
        // run goes on.
        var run = Task.Run(() => app.Run("tap Convert_Start"));
        // Reads the progress label's text on the UI thread through the page's visual tree.
        string Progress() => app.Host.Ui.Invoke(() => ((IVisualTreeElement)app.Host.Page).GetVisualTreeDescendants()
            .OfType<Label>().First(l => l.AutomationId == "Convert_ProgressText").Text);
        var wait = DateTime.UtcNow.AddSeconds(60);
        while (!Regex.IsMatch(Progress(), "^[1-4] of 5 done") && DateTime.UtcNow < wait) await Task.Delay(5);
        Assert.Equal("ok", app.Run("tap Convert_Cancel"));
        await run;
        var s = app.Run("screen");
        Assert.Contains("Canceled", s);
        // The Start button's label tells how many photos remain; done and remaining rows together
        // make all five.
        var left = int.Parse(Regex.Match(s, @"\[#Convert_Start Convert (\d) photos?\]").Groups[1].Value);
        Assert.InRange(left, 1, 4);
        Assert.Equal(5 - left, Done(s));
    }

    [Fact]
    public void PdfCombinesAPagePerPhotoOrWritesOnePerPhoto()
    {
        var combine = AppSettings.PdfCombine;
        AppSettings.PdfCombine = true;
        // Chip 7 chooses PDF, and Format returns to Free, so Pro is set again for the run.
        Format(7);
        Pro(true);
        var dir = Photos("pdf");
        Add(dir);
        app.Run("tap Convert_Start");
        // The combined output takes the first photo's name and holds one page per photo.
        Assert.Contains("#Convert_Result \"a.pdf saved (4 pages)\"", app.Run("screen"));
        // Latin1 maps each byte to one character, so the PDF's binary parts do not disturb the
        // text match; the \b keeps /Pages out of the count.
        var pdf = File.ReadAllText(Path.Combine(dir, "Converted", "a.pdf"), System.Text.Encoding.Latin1);
        Assert.Equal(4, Regex.Matches(pdf, @"/Type\s*/Page\b").Count);
        // Only the combined PDF is written.
        Assert.Single(Directory.GetFiles(Path.Combine(dir, "Converted")));

        app.Run("tap Convert_ClearDone");
        // With combining off, each photo gets its own PDF.
        app.Run("toggle Opt_PdfCombine");
        Assert.False(AppSettings.PdfCombine);
        dir = Photos("pdfs");
        Add(dir);
        app.Run("tap Convert_Start");
        Assert.Contains("#Convert_Result \"4 photos converted", app.Run("screen"));
        Assert.Equal(["a.pdf", "b.pdf", "c.pdf", "d.pdf"],
            Directory.GetFiles(Path.Combine(dir, "Converted")).Select(Path.GetFileName).Order());
        // Restores the combine setting as found and goes back to Free.
        AppSettings.PdfCombine = combine;
        Pro(false);
    }

    [Fact]
    public void FreeConvertsTheFirstFiveAndAProOptionWithFreeSettingsKeepingTheChoice()
    {
        var dir = Photos("free");
        // Two more PNGs make six photos at the top level, one more than the free limit.
        Kit.Image(Path.Combine(dir, "e.png"));
        Kit.Image(Path.Combine(dir, "f.png"));
        var s = Add(dir);
        Assert.Contains("\"The free version converts 5 photos at a time.\"", s);
        app.Run("tap Convert_Start");
        // Starting over the limit offers to convert the first five.
        Assert.Contains("[#Pro_Alternative Convert the first 5]", app.Run("screen"));
        app.Run("tap Pro_Alternative");
        s = app.Run("screen");
        Assert.Equal(5, Done(s));
        Assert.Contains("[#Convert_Start Convert 1 photo]", s);
        // The sixth photo, f.png, stays queued and is not converted.
        Assert.False(File.Exists(Path.Combine(dir, "Converted", "f.jpg")));

        // Chip 2 picks WEBP as Pro, and then Format goes back to Free.
        Format(2);
        app.Run("tap Convert_Start");
        s = app.Run("screen");
        Assert.Contains("#Pro_Reason \"This format is part of Pro.\"", s);
        Assert.Contains("[#Pro_Alternative Convert with free settings]", s);
        app.Run("tap Pro_Alternative");
        // Free settings convert f.png to JPEG, while the WEBP choice is kept in the settings.
        Assert.True(File.Exists(Path.Combine(dir, "Converted", "f.jpg")));
        Assert.Equal(OutFormat.Webp, AppSettings.Options.Format);
    }
}
