using System.Globalization;
using System.Security.Cryptography;
using ImageMagick;
using Microsoft.Maui.Storage;
using Photoport.Engine;
using Photoport.Pages;
using Photoport.Services;

namespace Photoport.Views;

/// <summary>
/// Full-size photo viewer over the content area: one photo of a list at a time, zoomed through the
/// platform's native ScrollViewer, with previous/next, full screen, an info sheet and hand-over to
/// the conversion queue. Hidden until Show.
/// </summary>
public sealed class ViewerView : ContentView
{
    // The Image shows these from the file itself; everything else (HEIC, RAW, …) is decoded first.
    static readonly HashSet<string> ShownAsIs = new(StringComparer.OrdinalIgnoreCase)
        { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp" };
    const double ZoomStep = 1.25;

    readonly IHost _host;
    readonly Action _onClosed;
    readonly ZoomScrollView _scroll;
    readonly Image _image;
    readonly ActivityIndicator _busy;
    readonly Label _error, _name, _pos;
    readonly Button _prev, _next, _full;
    readonly Border _sheet;
    readonly VerticalStackLayout _fields;

    IReadOnlyList<PhotoFile> _files = Array.Empty<PhotoFile>();
    int _index;
    /// <summary>
    /// Bumped on every photo change and on Close, so a decode that finishes late
    /// sees it moved on and drops its result instead of overwriting the newer photo.
    /// </summary>
    int _token;
    int _infoToken;     // the same for the info sheet's header read

    public ViewerView(IHost host, Action onClosed)
    {
        _host = host;
        _onClosed = onClosed;
        IsVisible = false;
        BackgroundColor = Theme.Bg;

        // ---- top bar: back, name and position, tools ----
        var back = Ui.Icon("Viewer_Close", Glyphs.Back, L.T("VIEWER_BACK"), filled: false);
        back.Clicked += (_, _) => Close();

        _name = Ui.Text("", 15, Theme.Text, FontAttributes.Bold);
        _name.AutomationId = "Viewer_Name";
        _name.MaxLines = 1;
        _name.LineBreakMode = LineBreakMode.MiddleTruncation;
        _pos = Ui.Caption("");
        _pos.AutomationId = "Viewer_Pos";
        var titles = new VerticalStackLayout { Spacing = 1, VerticalOptions = LayoutOptions.Center, Children = { _name, _pos } };

        var zoomOut = Ui.Icon("Viewer_ZoomOut", Glyphs.ZoomOut, L.T("VIEWER_ZOOM_OUT"));
        zoomOut.Clicked += (_, _) => Zoom(1 / ZoomStep);
        var zoomIn = Ui.Icon("Viewer_ZoomIn", Glyphs.ZoomIn, L.T("VIEWER_ZOOM_IN"));
        zoomIn.Clicked += (_, _) => Zoom(ZoomStep);
        var fit = Ui.Icon("Viewer_Fit", Glyphs.Fit, L.T("VIEWER_FIT"));
        fit.Clicked += (_, _) => Fit(true);
        var info = Ui.Icon("Viewer_Info", Glyphs.Info, L.T("VIEWER_INFO"));
        info.Clicked += (_, _) => ToggleInfo();
        _full = Ui.Icon("Viewer_FullScreen", Glyphs.FullScreen, L.T("VIEWER_FULL_SCREEN"));
        _full.Clicked += (_, _) => SetFullScreen(!PlatformBridge.Current.IsFullScreen);
        var convert = Ui.Primary("Viewer_Convert", L.T("CONVERT"), Glyphs.Convert, 38);
        convert.Clicked += (_, _) => ConvertShown();

        var tools = new HorizontalStackLayout { Spacing = 6, VerticalOptions = LayoutOptions.Center,
            Children = { zoomOut, zoomIn, fit, info, _full, convert } };

        var bar = new Grid
        {
            ColumnDefinitions = { new(GridLength.Auto), new(GridLength.Star), new(GridLength.Auto) },
            ColumnSpacing = 12, Padding = new Thickness(12, 10), BackgroundColor = Theme.Surface
        };
        bar.Add(back, 0, 0);
        bar.Add(titles, 1, 0);
        bar.Add(tools, 2, 0);

        // ---- stage: the zoomable photo with previous/next over its edges ----
        // The Image is sized to the viewport, so zoom factor 1 is "fit" and the native zoom
        // scales from there.
        _image = new Image { AutomationId = "Viewer_Image", Aspect = Aspect.AspectFit };
        _scroll = new ZoomScrollView { Content = _image };
        _scroll.SizeChanged += (_, _) =>
        {
            _image.WidthRequest = _scroll.Width;
            _image.HeightRequest = _scroll.Height;
        };
        _busy = new ActivityIndicator { Color = Theme.Accent, WidthRequest = 36, HeightRequest = 36,
            HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center, IsVisible = false };
        _error = Ui.Text("", 15, Theme.TextDim);
        _error.HorizontalOptions = LayoutOptions.Center;
        _error.VerticalOptions = LayoutOptions.Center;
        _error.IsVisible = false;

        _prev = Ui.Icon("Viewer_Prev", Glyphs.Left, L.T("VIEWER_PREV"), 44, 17);
        _prev.HorizontalOptions = LayoutOptions.Start;
        _prev.VerticalOptions = LayoutOptions.Center;
        _prev.Margin = new Thickness(12, 0);
        _prev.Clicked += (_, _) => Step(-1);
        _next = Ui.Icon("Viewer_Next", Glyphs.Right, L.T("VIEWER_NEXT"), 44, 17);
        _next.HorizontalOptions = LayoutOptions.End;
        _next.VerticalOptions = LayoutOptions.Center;
        _next.Margin = new Thickness(12, 0);
        _next.Clicked += (_, _) => Step(1);

        // ---- info sheet: PhotoInfo's front-sheet fields, right of the photo ----
        _fields = new VerticalStackLayout { Spacing = 12, Padding = new Thickness(18) };
        _sheet = new Border
        {
            Content = new ScrollView { Content = _fields },
            WidthRequest = 300, BackgroundColor = Theme.Surface,
            Stroke = new SolidColorBrush(Theme.Stroke), StrokeThickness = 1,
            IsVisible = false
        };

        var stage = new Grid { ColumnDefinitions = { new(GridLength.Star), new(GridLength.Auto) } };
        stage.Add(_scroll, 0, 0);
        stage.Add(_busy, 0, 0);
        stage.Add(_error, 0, 0);
        stage.Add(_prev, 0, 0);
        stage.Add(_next, 0, 0);
        stage.Add(_sheet, 1, 0);

        var root = new Grid { RowDefinitions = { new(GridLength.Auto), new(GridLength.Star) } };
        root.Add(bar, 0, 0);
        root.Add(stage, 0, 1);
        Content = root;
    }

    /// <summary>Open the viewer on files[index]; previous/next walk that list.</summary>
    public void Show(IReadOnlyList<PhotoFile> files, int index)
    {
        _files = files;
        IsVisible = true;
        UpdateFullScreen();
        Load(Math.Clamp(index, 0, Math.Max(0, files.Count - 1)));
    }

    /// <summary>Leave full screen, hide, and tell the owner.</summary>
    public void Close()
    {
        if (PlatformBridge.Current.IsFullScreen) SetFullScreen(false);
        _token++;
        IsVisible = false;
        _image.Source = null;
        _onClosed();
    }

    /// <summary>
    /// Gets every key while open. Escape leaves full screen first, then closes.
    /// </summary>
    public bool HandleKey(HotkeyEventArgs e)
    {
        switch (e.Key)
        {
            case "Escape":
                if (PlatformBridge.Current.IsFullScreen) SetFullScreen(false);
                else Close();
                return true;
            case "Left": Step(-1); return true;
            case "Right": Step(1); return true;
            case "F11": SetFullScreen(!PlatformBridge.Current.IsFullScreen); return true;
            case "Add": Zoom(ZoomStep); return true;
            case "Subtract": Zoom(1 / ZoomStep); return true;
            case "Number0" or "NumberPad0": Fit(true); return true;
            case "I" when !e.Ctrl: ToggleInfo(); return true;
        }
        return false;
    }

    // ---- photo ----

    void Step(int delta)
    {
        // The list's ends stop the walk; it does not wrap around.
        int i = _index + delta;
        if (i < 0 || i >= _files.Count) return;
        Load(i);
    }

    async void Load(int index)
    {
        _index = index;
        int token = ++_token;
        var f = _files[index];
        _name.Text = f.Name;
        _pos.Text = L.F("VIEWER_POS", index + 1, _files.Count);
        _prev.IsEnabled = index > 0;
        _next.IsEnabled = index < _files.Count - 1;
        // A decode of the photo before, still running, leaves the spinner to this one.
        _busy.IsVisible = _busy.IsRunning = false;
        _error.IsVisible = false;
        _image.Source = null;
        Fit(false);
        if (_sheet.IsVisible) FillInfo(f);

        if (ShownAsIs.Contains(Path.GetExtension(f.Path)))
        {
            _image.Source = ImageSource.FromFile(f.Path);
            return;
        }
        _busy.IsVisible = _busy.IsRunning = true;
        string? file = null;
        try { file = await Task.Run(() => Decode(f)); }
        catch { }
        // The user stepped on (or closed) while this decoded: the newer photo keeps the screen.
        if (token != _token) return;
        _busy.IsVisible = _busy.IsRunning = false;
        if (file is null)
        {
            _error.Text = L.T("VIEWER_DECODE_FAILED");
            _error.IsVisible = true;
        }
        else _image.Source = ImageSource.FromFile(file);
    }

    /// The photo as a JPEG the Image can show, in the cache's "view" folder. Keyed like the
    /// thumbnails by path + size + mtime, so a changed file is decoded afresh.
    static string Decode(PhotoFile f)
    {
        string key = $"{f.Path.ToLowerInvariant()}|{f.Bytes}|{f.Modified.Ticks}";
        string h = Convert.ToHexString(SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(key))).ToLowerInvariant();
        string file = Path.Combine(FileSystem.CacheDirectory, "view", h + ".jpg");
        if (File.Exists(file)) return file;
        using var img = Decoder.Open(f.Path, full: false);
        img.Quality = 90;
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        Converter.WriteAtomic(file, img.ToByteArray(MagickFormat.Jpeg));
        return file;
    }

    void ConvertShown()
    {
        if (_files.Count == 0) return;
        // Navigating to Convert closes the viewer through the host.
        _host.AddToQueue(new[] { _files[_index].Path }, navigate: true);
    }

    // ---- zoom and full screen ----

    void Zoom(double by) =>
        PlatformBridge.Current.SetZoom(_scroll, PlatformBridge.Current.GetZoom(_scroll) * by, true);

    void Fit(bool animate) => PlatformBridge.Current.SetZoom(_scroll, 1, animate);

    void SetFullScreen(bool on)
    {
        PlatformBridge.Current.SetFullScreen(on);
        UpdateFullScreen();
    }

    void UpdateFullScreen()
    {
        // The bridge's state decides, so the button is right even when the switch failed.
        bool on = PlatformBridge.Current.IsFullScreen;
        _full.Text = on ? Glyphs.BackToWindow : Glyphs.FullScreen;
        Ui.Describe(_full, L.T(on ? "VIEWER_EXIT_FULL_SCREEN" : "VIEWER_FULL_SCREEN"));
    }

    // ---- info sheet ----

    void ToggleInfo()
    {
        _sheet.IsVisible = !_sheet.IsVisible;
        if (_sheet.IsVisible && _files.Count > 0) FillInfo(_files[_index]);
    }

    async void FillInfo(PhotoFile f)
    {
        int token = ++_infoToken;
        _fields.Clear();
        _fields.Add(Ui.SectionTitle(L.T("VIEWER_INFO")));
        PhotoInfo info;
        try { info = await Task.Run(() => PhotoInfo.Read(f.Path)); }
        catch { return; }
        if (token != _infoToken) return;

        var c = L.Culture;
        if (info.Taken is { } taken) Field("INFO_TAKEN", taken.ToString("g", c));
        else if (info.Modified != DateTime.MinValue) Field("INFO_MODIFIED", info.Modified.ToString("g", c));
        Field("INFO_CAMERA", info.Camera);
        Field("INFO_LENS", info.Lens);
        Field("INFO_EXPOSURE", info.Exposure);
        Field("INFO_APERTURE", info.Aperture);
        Field("INFO_ISO", info.Iso);
        Field("INFO_FOCAL", info.FocalLength);
        if (info.Width > 0) Field("INFO_SIZE", L.F("INFO_SIZE_VALUE", info.Width, info.Height, info.Megapixels));
        Field("INFO_FILE_SIZE", Fmt.Bytes(info.FileBytes));
        Field("INFO_COLOR", info.ColorProfile);
        if (info.HasLocation)
            Field("INFO_LOCATION", string.Format(CultureInfo.InvariantCulture, "{0}, {1}", info.Latitude, info.Longitude));
    }

    // A caption over its value; a field the photo lacks is left out.
    void Field(string key, string? value)
    {
        if (string.IsNullOrEmpty(value)) return;
        var v = Ui.Text(value, 14, Theme.Text);
        v.AutomationId = "Viewer_" + key;
        _fields.Add(new VerticalStackLayout { Spacing = 2, Children = { Ui.Caption(L.T(key)), v } });
    }
}
