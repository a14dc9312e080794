/*
 * Exercises the photo viewer by driving the shared program: opening it from a library tile, from
 * open and drop commands and from launch files, then using its buttons and keys. Photos builds a
 * three-image folder per test, and the constructor sorts the library by name so positions follow
 * alphabetical order, e.g. c.heic is 3 / 3. Dispose returns to the library, restores the sort,
 * drops an empty folder, puts the settings file back and clears AppSettings' cached data so later
 * tests read the restored file. Screen wraps the screen command and fails if a bare text key
 * shows.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using ImageMagick;
using Photoport.Pages;
using Photoport.Services;

namespace Photoport.Tests;

/// <summary>The viewer through the program: from a tile, from files handed over, and its keys.</summary>
[Collection("app")]
public sealed class ViewerTests : IDisposable
{
    static string SettingsFile => Path.Combine(Microsoft.Maui.Storage.FileSystem.AppDataDirectory, "settings.json");
    readonly AppFixture app;
    /// <summary>
    /// Field initializers run before the constructor body, so the sort and the settings file are
    /// captured before the constructor changes them.
    /// </summary>
    readonly int _sort = AppSettings.LibrarySort;
    readonly string? _settings = File.Exists(SettingsFile) ? File.ReadAllText(SettingsFile) : null;

    // The library sorted by name, so a folder's list reads as the viewer's launch list does.
    public ViewerTests(AppFixture fixture)
    {
        app = fixture;
        Reset();
        app.Run("choose Lib_Sort 2");
    }

    // Back to an empty library with the settings (sort, recent folders) as they were.
    public void Dispose()
    {
        Reset();
        app.Run($"choose Lib_Sort {_sort}");
        // Dropping an empty folder leaves the library without this class's photos.
        app.Run("drop " + app.Folder("viewer-empty"));
        if (_settings is null) File.Delete(SettingsFile);
        else File.WriteAllText(SettingsFile, _settings);
        // Clears AppSettings' static cache so the next read reloads the restored file.
        typeof(AppSettings).GetField("_data", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
    }

    // a.jpg (with a camera), b.png and the HEIC sample c.heic.
    string Photos(string name, [CallerFilePath] string here = "")
    {
        var dir = app.Folder(name);
        using (var a = new MagickImage("gradient:red-blue", 64, 48))
        {
            // The make and model written here are what the info panel later shows joined by a
            // space.
            var exif = new ExifProfile();
            exif.SetValue(ExifTag.Make, "Canon");
            exif.SetValue(ExifTag.Model, "EOS R5");
            a.SetProfile(exif);
            a.Write(Path.Combine(dir, "a.jpg"));
        }
        using (var b = new MagickImage("gradient:green-yellow", 64, 48)) b.Write(Path.Combine(dir, "b.png"));
        // CallerFilePath fills here with this source file's path, so the sample is found in the
        // data folder beside it.
        File.Copy(Path.Combine(Path.GetDirectoryName(here)!, "data", "small.heic"), Path.Combine(dir, "c.heic"));
        return dir;
    }

    // What the window shows; the viewer and the library behind it show no bare text key.
    string Screen()
    {
        var s = app.Run("screen");
        // Matches an all-caps word with an underscore; ids like Viewer_INFO_CAMERA don't match,
        // because the \b can't fall between "_" and "I" and "Viewer" isn't all caps.
        Assert.DoesNotMatch(@"\b[A-Z]{2,}_[A-Z_]+\b", s);
        return s;
    }

    /// <summary>
    /// Finds the first ZoomScrollView in the page's visual tree on the UI thread and asks the
    /// platform bridge for its zoom.
    /// </summary>
    double Zoom() => app.Host.Ui.Invoke(() => PlatformBridge.Current.GetZoom(
        ((IVisualTreeElement)app.Host.Page).GetVisualTreeDescendants().OfType<ZoomScrollView>().First()));

    void Reset()
    {
        app.Run("key Escape");
        // A second Escape is needed when the viewer is full screen, since the first only leaves
        // full screen.
        app.Run("key Escape");
        app.Run("tap Nav_Library");
    }

    [Fact]
    public void TileOpensTheViewerWhichStepsZoomsShowsInfoAndConverts()
    {
        app.Answers.Enqueue(Photos("tile"));
        app.Run("tap Lib_OpenFolder");
        app.Run("tap c.heic");
        var s = Screen();
        Assert.Contains("#Viewer_Name \"c.heic\"", s);
        Assert.Contains("#Viewer_Pos \"3 / 3\"", s);
        Assert.Matches(@"#Viewer_Image image .*view.*\.jpg", s);   // HEIC decoded for the Image

        app.Run("tap Viewer_Prev");
        app.Run("tap Viewer_Prev");
        s = Screen();
        Assert.Contains("#Viewer_Name \"a.jpg\"", s);
        Assert.Contains("[#Viewer_Prev Previous photo] (disabled)", s);
        Assert.Equal("Viewer_Prev is disabled", app.Run("tap Viewer_Prev"));

        app.Run("tap Viewer_Info");
        s = Screen();
        Assert.Contains("#Viewer_INFO_CAMERA \"Canon EOS R5\"", s);
        Assert.Contains("#Viewer_INFO_SIZE \"64 × 48 px", s);
        app.Run("tap Viewer_Info");

        // Each step scales by 1.25: in gives 1.25, two outs give 1.25 / 1.25 / 1.25 = 0.8, and Fit
        // returns to 1.
        app.Run("tap Viewer_ZoomIn");
        Assert.Equal(1.25, Zoom(), 3);
        app.Run("tap Viewer_ZoomOut");
        app.Run("tap Viewer_ZoomOut");
        Assert.Equal(0.8, Zoom(), 3);
        app.Run("tap Viewer_Fit");
        Assert.Equal(1, Zoom(), 3);

        app.Run("tap Viewer_Convert");
        s = Screen();
        Assert.DoesNotContain("#Viewer_Name", s);
        Assert.Contains("#Convert_Count \"1 photo", s);
        // Empties the queue the viewer's Convert filled, so later tests start clear.
        app.Run("tap Convert_Clear");
        app.Run("tap Confirm_Yes");
    }

    [Fact]
    public void KeysStepToTheEndsZoomAndEscapeLeavesFullScreenBeforeClosing()
    {
        app.Answers.Enqueue(Photos("keys"));
        app.Run("tap Lib_OpenFolder");
        app.Run("tap b.png");
        // From b.png at 2 / 3 the first Right reaches the end, yet every press still reports
        // handled.
        foreach (var k in new[] { "Right", "Right", "Right" }) Assert.Equal("handled", app.Run("key " + k));
        var s = Screen();
        Assert.Contains("#Viewer_Pos \"3 / 3\"", s);
        Assert.Contains("[#Viewer_Next Next photo] (disabled)", s);
        // Three Lefts from 3 / 3 pass 1 / 3, the last one at the start.
        foreach (var k in new[] { "Left", "Left", "Left" }) app.Run("key " + k);
        Assert.Contains("#Viewer_Pos \"1 / 3\"", Screen());

        app.Run("key Add");
        Assert.Equal(1.25, Zoom(), 3);
        app.Run("key Number0");
        Assert.Equal(1, Zoom(), 3);

        app.Run("key F11");
        Assert.True(PlatformBridge.Current.IsFullScreen);
        Assert.Contains("[#Viewer_FullScreen Exit full screen]", Screen());
        app.Run("key Escape");
        Assert.False(PlatformBridge.Current.IsFullScreen);
        Assert.Contains("#Viewer_Name", Screen());
        app.Run("key Escape");
        Assert.DoesNotContain("#Viewer_Name", Screen());
    }

    [Fact]
    public void ViewerTakesCtrlDigitsAndNavigatingAwayClosesIt()
    {
        app.Run("open " + Path.Combine(Photos("nav"), "a.jpg"));
        // The key reports not handled and the viewer stays open.
        Assert.Equal("not handled", app.Run("key Ctrl+Number2"));
        Assert.Contains("#Viewer_Name \"a.jpg\"", Screen());
        app.Run("tap Nav_Settings");
        Assert.DoesNotContain("#Viewer_Name", Screen());
    }

    [Fact]
    public void OpenWhileRunningShowsFolderOrLooseSetAndDropsOpenOrQueue()
    {
        var dir = Photos("open");
        // Opening one file shows its whole folder, so b.png is 2 / 3.
        app.Run($"open {dir}/b.png");
        var s = Screen();
        Assert.Contains("#Viewer_Name \"b.png\"", s);
        Assert.Contains("#Viewer_Pos \"2 / 3\"", s);
        // Opening several files shows only those, so the set is two long.
        app.Run($"open {dir}/a.jpg {dir}/c.heic");
        Assert.Contains("#Viewer_Pos \"1 / 2\"", Screen());

        Reset();
        app.Run("drop " + dir);
        Assert.Contains("#Lib_Status \"3 photos", Screen());
        // Dropping files, unlike dropping a folder, queues them for conversion.
        app.Run($"drop {dir}/a.jpg {dir}/b.png");
        Assert.Contains("#Convert_Count \"2 photos", Screen());
        app.Run("tap Convert_Clear");
        app.Run("tap Confirm_Yes");
    }

    [Theory]
    [InlineData("c.heic", "#Viewer_Name \"c.heic\"\n#Viewer_Pos \"3 / 3\"")]
    [InlineData("a.jpg b.png", "#Viewer_Pos \"1 / 2\"")]
    public void LaunchFilesOpenTheViewer(string files, string shown)
    {
        // The folder name takes the files string's length, 6 for "c.heic" and 11 for "a.jpg
        // b.png", so the two cases get separate folders.
        var dir = Photos("launch" + files.Length);
        var output = AppFixture.StartProgram("screen", null, files.Split(' ').Select(f => Path.Combine(dir, f)).ToArray());
        Assert.Contains(shown, output);
    }
}
