/*
 * Builds the app's whole window in code: a left navigation rail, a content grid holding the
 * library, convert, viewer and lazily built settings sections, and overlay layers stacked above
 * them. Navigate decides which section is visible and which rail item is highlighted, and most
 * other entry points (drops, file activation, hotkeys, queueing) end in a Navigate call plus a
 * call into one of the section views. Platform, pro and watch events are subscribed on Loaded and
 * detached on Unloaded or when a newer page is constructed. Static fields carry state across page
 * rebuilds, such as the section to reopen after a language change and the once-per-process flags.
 */
using Microsoft.Maui.Controls.Shapes;
using Photoport.Engine;
using Photoport.Pages;
using Photoport.Services;
using Photoport.Views;
using Photoport.WinUI;
using Path = System.IO.Path;

namespace Photoport;

public partial class MainPage : ContentPage, IHost
{
    /// <summary>
    /// Guard for StartProcessOnce; being static, it survives the page being rebuilt.
    /// </summary>
    static bool _processStarted;
    /// <summary>
    /// Section the next constructed page opens on. SetLanguage sets it to Settings before
    /// rebuilding, and the constructor resets it to Library after using it, so only that one
    /// rebuild returns to Settings.
    /// </summary>
    static Section _startSection = Section.Library;

    /// <summary>
    /// One thumbnail cache rooted in the app cache directory, shared by every page instance and
    /// handed to the library, convert and settings views.
    /// </summary>
    static readonly ThumbCache Thumbs =
        new(Microsoft.Maui.Storage.FileSystem.CacheDirectory);

    /// <summary>
    /// Keeps the launch license refresh to one run per process, even when a rebuilt page raises
    /// Loaded again.
    /// </summary>
    static bool _licenseRead;
    /// <summary>
    /// Most recently constructed page, tracked so a new page can detach the old page's event
    /// handlers.
    /// </summary>
    static MainPage? _current;

    readonly Border _rail;
    readonly Label _brandText;
    readonly Grid _content;
    readonly LibraryView _library;
    readonly ConvertView _convert;
    /// <summary>
    /// Stays null until the first navigation to Settings.
    /// </summary>
    SettingsView? _settings;
    readonly ViewerView _viewer;
    readonly ProSheet _pro;
    readonly ConfirmView _confirm;
    readonly PromptView _prompt;
    readonly Border _toast;
    readonly Label _toastText;
    readonly Grid _dropHint;
    readonly Dictionary<Section, RailItem> _nav = new();
    readonly RailItem _navPro;

    Section _section;
    /// <summary>
    /// Nullable so the first ApplyRailWidth call always applies, since null equals neither true nor
    /// false.
    /// </summary>
    bool? _wideRail;
    bool _subscribed;
    /// <summary>
    /// Incremented by every Toast call; an older toast sees a mismatched token and leaves the newer
    /// one alone.
    /// </summary>
    int _toastToken;

    public MainPage()
    {
        CrashLog.Step("MainPage");
        InitializeComponent();
        // Detaches the previous page first so events reach only the page now current.
        _current?.Unsubscribe();
        _current = this;

        if (Application.Current is not null)
            Application.Current.UserAppTheme = AppTheme.Dark;
        Theme.Apply();
        // Right-to-left languages mirror the page and the Root grid.
        FlowDirection = L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        Root.FlowDirection = FlowDirection;

        // Brand header + nav rail
        var logo = new Border
        {
            WidthRequest = 34,
            HeightRequest = 34,
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 10 },
            Content = Ui.Glyph(Glyphs.Photo, 16, Theme.OnAccent),
            VerticalOptions = LayoutOptions.Center,
        };
        // A dynamic resource, so the logo picks up a later change to AccentColor.
        logo.SetDynamicResource(BackgroundColorProperty, "AccentColor");

        _brandText = new Label
        {
            Text = L.T("BRAND_SHORT"),
            FontSize = 16,
            FontAttributes = FontAttributes.Bold,
            TextColor = Theme.Text,
            VerticalTextAlignment = TextAlignment.Center,
            LineBreakMode = LineBreakMode.WordWrap,
            MaxLines = 2,
            Margin = new Thickness(10, 0, 0, 0),
        };

        var brand = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
            },
            Padding = new Thickness(16, 20, 12, 20),
            Children = { logo, _brandText },
        };
        Grid.SetColumn(logo, 0);
        Grid.SetColumn(_brandText, 1);

        var navStack = new VerticalStackLayout
        {
            Spacing = 4,
            Padding = new Thickness(10, 0),
        };
        AddNav(navStack, Section.Library, "Nav_Library", Glyphs.Pictures, L.T("NAV_LIBRARY"));
        AddNav(navStack, Section.Convert, "Nav_Convert", Glyphs.Convert, L.T("NAV_CONVERT"));
        AddNav(navStack, Section.Settings, "Nav_Settings", Glyphs.Settings, L.T("NAV_SETTINGS"));

        // The Pro item is kept out of _nav, so Navigate never marks it active; tapping it opens
        // the sheet with an empty request.
        _navPro = new RailItem("Nav_Pro", Glyphs.Star, ProLabel(),
            () => ShowPro(new ProRequest("")));

        var bottomStack = new VerticalStackLayout
        {
            Padding = new Thickness(10, 0, 10, 16),
        };
        bottomStack.Add(_navPro.View);

        var rail = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),     // brand
                new RowDefinition(GridLength.Star),     // nav
                new RowDefinition(GridLength.Auto),     // pro
            },
            Children = { brand, navStack, bottomStack },
        };
        Grid.SetRow(brand, 0);
        Grid.SetRow(navStack, 1);
        Grid.SetRow(bottomStack, 2);

        _rail = new Border
        {
            Content = rail,
            BackgroundColor = Theme.RailBg,
            StrokeThickness = 0,
            WidthRequest = 210,
        };

        // Sections
        _library = new LibraryView(this, Thumbs);
        _convert = new ConvertView(this, Thumbs);
        // The viewer is given a no-op callback.
        _viewer = new ViewerView(this, () => { });
        // Settings is built on first visit.

        _content = new Grid { BackgroundColor = Theme.Bg };
        // Children start as library, convert, viewer; Navigate later inserts settings at index 2,
        // ahead of the viewer, which keeps the viewer drawn on top.
        _content.Add(_library);
        _content.Add(_convert);
        _content.Add(_viewer);
        // Only the convert view is hidden here; the Navigate call at the end of the constructor
        // sets every section's visibility anyway.
        _convert.IsVisible = false;

        var shell = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
            },
        };
        Grid.SetColumn(_rail, 0);
        Grid.SetColumn(_content, 1);
        shell.Add(_rail);
        shell.Add(_content);

        // Overlay order = z-order.
        _pro = new ProSheet();
        _confirm = new ConfirmView();
        _prompt = new PromptView();

        _toastText = new Label
        {
            AutomationId = "Toast",
            FontSize = 14,
            TextColor = Theme.Text,
            LineBreakMode = LineBreakMode.WordWrap,
            HorizontalTextAlignment = TextAlignment.Center,
        };
        // Input transparent, so a visible toast never blocks clicks on the controls beneath it.
        _toast = new Border
        {
            Content = _toastText,
            BackgroundColor = Theme.Surface3,
            Stroke = new SolidColorBrush(Theme.Stroke),
            StrokeThickness = 1,
            Padding = new Thickness(18, 12),
            StrokeShape = new RoundRectangle { CornerRadius = 12 },
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.End,
            Margin = new Thickness(16, 0, 16, 28),
            MaximumWidthRequest = 560,
            InputTransparent = true,
            IsVisible = false,
        };

        var dropText = Ui.Text(L.T("DROP_HINT"), 22, Theme.Text, FontAttributes.Bold);
        dropText.HorizontalTextAlignment = TextAlignment.Center;

        // Full-window dashed overlay shown while files are dragged over the window; input
        // transparent so it does not take the drop itself.
        _dropHint = new Grid
        {
            BackgroundColor = Color.FromArgb("#D9111316"),
            InputTransparent = true,
            IsVisible = false,
            Children =
            {
                new Border
                {
                    Margin = new Thickness(18),
                    StrokeShape = new RoundRectangle { CornerRadius = 18 },
                    Stroke = new SolidColorBrush(Theme.Accent),
                    StrokeThickness = 2,
                    StrokeDashArray = new DoubleCollection { 6, 4 },
                    BackgroundColor = Colors.Transparent,
                },
                new VerticalStackLayout
                {
                    Spacing = 10,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.Center,
                    Children =
                    {
                        Ui.Glyph(Glyphs.Upload, 54, Theme.Accent),
                        dropText,
                    },
                },
            },
        };

        // Add order sets z-order: shell at the bottom, then drop hint, confirm, prompt, pro sheet,
        // and the toast on top of everything.
        Root.Add(shell);
        Root.Add(_dropHint);
        Root.Add(_confirm);
        Root.Add(_prompt);
        Root.Add(_pro);
        Root.Add(_toast);

        // Re-evaluates the rail layout on every resize; ApplyRailWidth returns early when the mode
        // has not changed.
        SizeChanged += (_, _) => ApplyRailWidth();
        Loaded += OnLoaded;
        Unloaded += (_, _) => Unsubscribe();

        // Uses the static start section, then resets it so later pages default to Library.
        Navigate(_startSection);
        _startSection = Section.Library;

        StartProcessOnce();
        CrashLog.Step("MainPage built");
    }

    /// <summary>
    /// Once per process: create the scratch folder.
    /// </summary>
    static void StartProcessOnce()
    {
        if (_processStarted) return;
        _processStarted = true;
        // Failures are swallowed, and because the flag is already set, creation is not retried in
        // this process.
        try { Directory.CreateDirectory(Microsoft.Maui.Storage.FileSystem.CacheDirectory); }
        catch { }
    }

    void OnLoaded(object? sender, EventArgs e)
    {
        CrashLog.Step("MainPage loaded");
        Subscribe();

        // Files handed over at launch take priority; otherwise the library loads its initial
        // folder only when none is open yet.
        var pending = PlatformBridge.TakePendingFiles();
        if (pending.Count > 0) OpenActivated(pending);
        else if (string.IsNullOrEmpty(_library.CurrentFolder)) _library.LoadInitial();

        // Read the license once per process, off the first frame.
        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(500), () =>
        {
            if (!_licenseRead)
            {
                _licenseRead = true;
                // The continuation runs whether the refresh succeeded or faulted, and marshals
                // WatchService.Sync back to the main thread.
                ProManager.RefreshAtLaunchAsync().ContinueWith(_ =>
                    MainThread.BeginInvokeOnMainThread(WatchService.Sync));
            }
        });
        // When the screenshot rig is active, a chosen screen is staged after load.
        if (ShotRig.Active) ApplyShotPage();
    }

    void Subscribe()
    {
        // Guards against a repeated Loaded adding every handler twice.
        if (_subscribed) return;
        _subscribed = true;
        PlatformBridge.Current.Hotkey += OnHotkey;
        PlatformBridge.Current.Dropped += OnDropped;
        PlatformBridge.Current.DragHover += OnDragHover;
        PlatformBridge.FilesActivated += OnFilesActivated;
        ProManager.Changed += OnProChanged;
        WatchService.FileConverted += OnWatchConverted;
    }

    void Unsubscribe()
    {
        if (!_subscribed) return;
        _subscribed = false;
        PlatformBridge.Current.Hotkey -= OnHotkey;
        PlatformBridge.Current.Dropped -= OnDropped;
        PlatformBridge.Current.DragHover -= OnDragHover;
        PlatformBridge.FilesActivated -= OnFilesActivated;
        ProManager.Changed -= OnProChanged;
        WatchService.FileConverted -= OnWatchConverted;
    }

    void AddNav(VerticalStackLayout host, Section s, string id, string glyph, string text)
    {
        var item = new RailItem(id, glyph, text, () => Navigate(s));
        _nav[s] = item;
        host.Add(item.View);
    }

    static string ProLabel() => ProManager.IsPro
        ? L.T("PRO_STATE_ACTIVE_SHORT")
        : L.T("GET_PRO");

    void ApplyRailWidth()
    {
        // The rail switches at 900 units of page width: at 1000 the rail is 210 wide with labels,
        // at 800 it shrinks to 64 and the brand text hides.
        bool wide = Width >= 900;
        if (_wideRail == wide) return;
        _wideRail = wide;
        _rail.WidthRequest = wide ? 210 : 64;
        _brandText.IsVisible = wide;
        foreach (var item in _nav.Values) item.SetWide(wide);
        _navPro.SetWide(wide);
    }

    // ---- navigation ----

    public void Navigate(Section section)
    {
        // Any navigation closes an open viewer, including a navigation to the section already
        // shown.
        if (_viewer.IsVisible) _viewer.Close();
        _section = section;
        _library.IsVisible = section == Section.Library;
        _convert.IsVisible = section == Section.Convert;
        if (section == Section.Settings && _settings is null)
        {
            _settings = new SettingsView(this, Thumbs,
                SetLanguage,
                (title, onOk) => _prompt.Open(title, onOk));
            // Index 2 places settings after library and convert but before the viewer, preserving
            // the viewer's place on top.
            _content.Insert(2, _settings);
        }
        if (_settings is not null) _settings.IsVisible = section == Section.Settings;
        // Highlights only the rail item matching the section; the Pro item is not in _nav and is
        // never touched.
        foreach (var (id, item) in _nav) item.SetActive(id == section);
    }

    public void ShowPro(ProRequest request) => _pro.Open(request);

    public void Confirm(string message, string yesText, Action onYes)
        => _confirm.Open(message, yesText, onYes);

    public async void Toast(string text)
    {
        // Example: toast A takes token 1; toast B arrives during A's 2.6 s wait and takes token 2;
        // A wakes, sees a mismatch and returns, leaving B's text showing until B fades out.
        int token = ++_toastToken;
        _toastText.Text = text;
        _toast.Opacity = 0;
        _toast.IsVisible = true;
        await _toast.FadeTo(1, 140);
        await Task.Delay(2600);
        // Checked again after the fade-out, since a new toast may start while the old one is
        // fading.
        if (token != _toastToken) return;
        await _toast.FadeTo(0, 220);
        if (token == _toastToken) _toast.IsVisible = false;
    }

    public void OpenViewer(IReadOnlyList<PhotoFile> files, int index)
    {
        if (files.Count == 0) return;
        // The viewer belongs to the library section, so it is brought forward before the viewer is
        // shown.
        if (_section != Section.Library) Navigate(Section.Library);
        _viewer.Show(files, index);
    }

    public void AddToQueue(IEnumerable<string> paths, bool navigate)
    {
        // Materialized once so the sequence is enumerated a single time; an empty input changes
        // nothing.
        var list = paths.ToList();
        if (list.Count == 0) return;
        if (navigate) Navigate(Section.Convert);
        // Fire-and-forget: the queue fills asynchronously and this method returns at once.
        _ = _convert.AddPathsAsync(list);
    }

    void OnProChanged()
    {
        _navPro.SetText(ProLabel());
        WatchService.Sync();
    }

    void OnWatchConverted(ConvertResult r)
    {
        if (r.State == ItemState.Done && r.Output is not null)
            Toast(L.F("WATCH_CONVERTED", Path.GetFileName(r.Output)));
        else if (r.State == ItemState.Failed)
            Toast(L.F("WATCH_FAILED", Path.GetFileName(r.Source)));
    }

    void OnDragHover(bool on) => _dropHint.IsVisible = on;

    void OnDropped(IReadOnlyList<string> paths)
    {
        _dropHint.IsVisible = false;
        // A single folder dropped on the library, with the viewer closed, opens that folder; every
        // other drop is queued for conversion and switches to Convert.
        if (_section == Section.Library
            && !_viewer.IsVisible
            && paths.Count == 1
            && Directory.Exists(paths[0]))
        {
            _library.OpenFolder(paths[0], true);
            return;
        }
        AddToQueue(paths, navigate: true);
    }

    void OnFilesActivated(IReadOnlyList<string> files) => OpenActivated(files);

    void OpenActivated(IReadOnlyList<string> files)
    {
        // Keeps only files that exist and have a supported format.
        var photos = files.Where(f => File.Exists(f) && Formats.IsSupported(f)).ToList();
        // When nothing usable was passed, the library falls back to its initial load.
        if (photos.Count == 0) { _library.LoadInitial(); return; }
        Navigate(Section.Library);
        if (photos.Count == 1)
        {
            // For one file, its folder is scanned and sorted by name so the viewer can step to
            // neighbouring photos; the path match ignores case.
            var dir = Path.GetDirectoryName(photos[0]) ?? "";
            var all = FolderScanner.Sort(
                FolderScanner.Scan(dir), SortOrder.Name);
            int idx = all.FindIndex(f => string.Equals(f.Path, photos[0],
                StringComparison.OrdinalIgnoreCase));
            // If the scan does not contain the file, the viewer gets a one-item list built from
            // the path alone.
            _library.OpenFolder(dir, false);
            if (idx >= 0) _viewer.Show(all, idx);
            else _viewer.Show(new[] { ToFile(photos[0]) }, 0);
        }
        else
        {
            // Several files are shown as a loose set in the library and opened in the viewer
            // starting at the first.
            _library.ShowFiles(photos);
            _viewer.Show(photos.Select(ToFile).ToList(), 0);
        }
    }

    static PhotoFile ToFile(string path)
    {
        var fi = new FileInfo(path);
        // A missing file gets size 0 and DateTime.MinValue rather than throwing.
        return new PhotoFile(path, fi.Name, fi.Exists ? fi.Length : 0,
            fi.Exists ? fi.LastWriteTime : DateTime.MinValue);
    }

    // ---- hotkey dispatch ----

    void OnHotkey(object? sender, HotkeyEventArgs e)
    {
        // While an overlay is open, keys drive the overlay, not the page behind it.
        if (_pro.IsVisible || _confirm.IsVisible || _prompt.IsVisible)
        {
            // Escape closes the topmost overlay first, prompt, then confirm, then pro, matching
            // their z-order; other keys are left unhandled but never reach the page.
            if (e.Key == "Escape")
            {
                if (_prompt.IsVisible) _prompt.Close();
                else if (_confirm.IsVisible) _confirm.Close();
                else _pro.Close();
                e.Handled = true;
            }
            return;
        }

        // An open viewer takes every key and decides itself whether it handled it.
        if (_viewer.IsVisible) { e.Handled = _viewer.HandleKey(e); return; }

        // Ctrl+1, Ctrl+2 and Ctrl+3 switch sections, except while typing in a text box.
        if (e.Ctrl && !e.InTextBox)
        {
            switch (e.Key)
            {
                case "Number1": Navigate(Section.Library); e.Handled = true; return;
                case "Number2": Navigate(Section.Convert); e.Handled = true; return;
                case "Number3": Navigate(Section.Settings); e.Handled = true; return;
            }
        }

        // Remaining keys go to the visible section; Settings gets none.
        e.Handled = _section switch
        {
            Section.Library => _library.HandleKey(e),
            Section.Convert => _convert.HandleKey(e),
            _ => false,
        };
    }

    // ---- language: recreate the tree so every string resolves again ----

    void SetLanguage(string code)
    {
        L.SetLanguage(code);
        // With a window present, the whole page tree is replaced so every localized string
        // resolves again; the start section is set first so the next MainPage opens on Settings.
        if (Application.Current?.Windows.FirstOrDefault() is { } window)
        {
            _startSection = Section.Settings;
            window.Page = new AppShell();
        }
    }

    // ---- shot harness ----

    void ApplyShotPage()
    {
        var page = ShotRig.Page.ToLowerInvariant();
        // The page name is lowercased once, and the action waits 1.2 s so the page finishes
        // loading before it is staged.
        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(1200), () =>
        {
            switch (page)
            {
                case "viewer":
                {
                    var dir = DemoData.PrepareFolder();
                    if (dir is null) break;
                    var files = FolderScanner.Sort(
                        FolderScanner.Scan(dir), SortOrder.Name);
                    // Prefers the first .heic file; when none exists FindIndex gives -1 and
                    // Math.Max opens the first photo instead.
                    int heic = files.FindIndex(f =>
                        f.Path.EndsWith(".heic", StringComparison.OrdinalIgnoreCase));
                    if (files.Count > 0)
                        _viewer.Show(files, Math.Max(0, heic));
                    break;
                }
                case "convert":
                {
                    Navigate(Section.Convert);
                    var dir = DemoData.PrepareFolder();
                    // Queues the demo folder path itself rather than its individual files.
                    if (dir is not null) _ = _convert.AddPathsAsync(new[] { dir });
                    break;
                }
                case "settings":
                    Navigate(Section.Settings);
                    break;
                case "pro":
                    ShowPro(new ProRequest(""));
                    break;
            }
        });
    }
}
