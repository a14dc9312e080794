/*
 * Builds the convert page, with a queue of photo files on the left and an options panel on the
 * right, and drives batch conversion through BatchRunner. Paths come from the pickers or from
 * callers and enter through AddPathsAsync, which scans folders off the UI thread, drops duplicates
 * and appends QueueItem rows. After any change to the queue, UpdateState recomputes the counts,
 * the button states and the empty view. StartAsync picks the Waiting and Failed rows, applies the
 * free-tier limits, runs the batch with per-item callbacks sent to the main thread, and ends in
 * ShowResult. BuildOptions redraws the whole options panel from the shared _o and persists each
 * edit through Save.
 */
using System.Collections.ObjectModel;
using Microsoft.Maui.Controls.Shapes;
using System.Linq;
using Photoport.Engine;
using Photoport.Services;
using Path = System.IO.Path;
using ResizeMode = Photoport.Engine.ResizeMode;

namespace Photoport.Pages;

/// <summary>
/// Holds no conversion logic of its own: it hands paths and options to BatchRunner and shows the
/// per-item results in the queue rows.
/// </summary>
public sealed class ConvertView : ContentView
{
    private readonly IHost _host;
    private readonly ThumbCache _thumbs;
    /// <summary>
    /// The collection is replaced as a whole when the list is cleared, when finished rows are
    /// cleared and on bulk adds, rather than edited in place. Each replacement must be followed by
    /// resetting _list.ItemsSource, or the list keeps showing the old collection.
    /// </summary>
    private ObservableCollection<QueueItem> _queue = new();
    /// <summary>
    /// Working copy of the saved options. The option controls change it in place and Save writes it
    /// back. StartAsync reads it unless a one-run override is passed.
    /// </summary>
    private ConvertOptions _o = AppSettings.Options;
    /// <summary>
    /// A new source is created for each run. The Cancel button and the Escape hotkey both signal
    /// it.
    /// </summary>
    private CancellationTokenSource? _runCts;
    /// <summary>
    /// True from the moment a run is set up until its cleanup after BatchRunner returns. It blocks
    /// a second start, clearing, the add buttons and the Ctrl+Enter hotkey, and it enables Escape.
    /// </summary>
    private bool _running;

    private readonly Label _count, _progressText, _resultText;
    private readonly CollectionView _list;
    private readonly Grid _empty;
    private readonly ProgressBar _progress;
    private readonly Button _start, _cancel;
    private readonly Button _openResult, _clearDone;
    private readonly Button _addFiles, _addFolder, _clearAll;
    private readonly Border _resultCard;
    private readonly VerticalStackLayout _optionsStack = new() { Spacing = 14 };
    /// <summary>
    /// Holds either an output folder or, after a combined PDF, the PDF file itself. The open button
    /// passes this value to ShowInExplorer unchanged.
    /// </summary>
    private string? _lastOutputFolder;

    public ConvertView(IHost host, ThumbCache thumbs)
    {
        _host = host;
        _thumbs = thumbs;
        BackgroundColor = Theme.Bg;

        // Left: the queue
        var title = Ui.PageTitle(L.T("NAV_CONVERT"));
        _count = Ui.Caption("");
        _count.AutomationId = "Convert_Count";
        var titles = new VerticalStackLayout { Spacing = 2 };
        titles.Add(title);
        titles.Add(_count);

        _addFiles = Ui.Secondary("Convert_AddFiles", L.T("ADD_PHOTOS"), Glyphs.Add, height: 36);
        _addFiles.Clicked += async (_, _) =>
        {
            // An empty list from the picker means nothing was chosen, so nothing is queued.
            var files = await PlatformBridge.Current.PickPhotosAsync();
            if (files.Count > 0) await AddPathsAsync(files);
        };
        _addFolder = Ui.Secondary("Convert_AddFolder", L.T("ADD_FOLDER"), Glyphs.FolderOpen, height: 36);
        _addFolder.Clicked += async (_, _) =>
        {
            var f = await PlatformBridge.Current.PickFolderAsync();
            if (!string.IsNullOrEmpty(f)) await AddPathsAsync([f]);
        };
        _clearAll = Ui.Icon("Convert_Clear", Glyphs.Clear, L.T("CLEAR_LIST"), size: 38, glyphSize: 15);
        _clearAll.Clicked += (_, _) =>
        {
            // Ignored during a run and on an empty queue. Otherwise the list is cleared only after
            // the user confirms.
            if (_running || _queue.Count == 0) return;
            _host.Confirm(L.T("CLEAR_LIST_CONFIRM"), L.T("CLEAR_LIST"), () =>
            {
                // A new collection is used instead of Clear, so the list has to be rebound. The
                // result card is hidden because it describes rows that no longer exist.
                _queue = new ObservableCollection<QueueItem>();
                _list.ItemsSource = _queue;
                _resultCard.IsVisible = false;
                UpdateState();
            });
        };

        var addRow = new HorizontalStackLayout { Spacing = 8, VerticalOptions = LayoutOptions.Center };
        addRow.Add(_addFiles);
        addRow.Add(_addFolder);
        addRow.Add(_clearAll);

        var head = new Grid { ColumnDefinitions = { new(GridLength.Star), new(GridLength.Auto) }, ColumnSpacing = 12 };
        head.Add(titles, 0, 0);
        head.Add(addRow, 1, 0);

        _list = new CollectionView
        {
            AutomationId = "Convert_Queue",
            ItemsSource = _queue,
            SelectionMode = SelectionMode.None,
            ItemTemplate = new DataTemplate(MakeRow),
            ItemsLayout = new LinearItemsLayout(ItemsLayoutOrientation.Vertical) { ItemSpacing = 6 },
        };
        // Every scroll event requests thumbnails around the visible rows. Rows that were already
        // requested return at once inside LoadThumbAsync, so repeated events cost little.
        _list.Scrolled += (_, e) => RequestThumbs(e.FirstVisibleItemIndex, e.LastVisibleItemIndex);

        // Empty queue
        var emptyIcon = Ui.Glyph(Glyphs.Upload, 46, Theme.TextFaint);
        var emptyTitle = Ui.Text(L.T("QUEUE_EMPTY_TITLE"), 20, Theme.Text, FontAttributes.Bold);
        emptyTitle.HorizontalTextAlignment = TextAlignment.Center;
        var emptyText = Ui.Text(L.T("QUEUE_EMPTY_TEXT"), 14, Theme.TextDim);
        emptyText.HorizontalTextAlignment = TextAlignment.Center;
        var emptyAdd = Ui.Primary("Convert_EmptyAdd", L.T("ADD_PHOTOS"), Glyphs.Add, 42);
        emptyAdd.Clicked += async (_, _) =>
        {
            var f = await PlatformBridge.Current.PickPhotosAsync();
            if (f.Count > 0) await AddPathsAsync(f);
        };
        var emptyFolder = Ui.Secondary("Convert_EmptyFolder", L.T("ADD_FOLDER"), Glyphs.FolderOpen, 42);
        emptyFolder.Clicked += async (_, _) =>
        {
            var f = await PlatformBridge.Current.PickFolderAsync();
            if (!string.IsNullOrEmpty(f)) await AddPathsAsync([f]);
        };
        var emptyRow = new HorizontalStackLayout { Spacing = 10, HorizontalOptions = LayoutOptions.Center };
        emptyRow.Add(emptyAdd);
        emptyRow.Add(emptyFolder);
        var formatsHint = Ui.Caption(L.T("FORMATS_HINT"));
        formatsHint.HorizontalTextAlignment = TextAlignment.Center;
        var emptyStack = new VerticalStackLayout
        {
            Spacing = 12,
            MaximumWidthRequest = 460,
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center,
        };
        emptyStack.Add(emptyIcon);
        emptyStack.Add(emptyTitle);
        emptyStack.Add(emptyText);
        emptyStack.Add(emptyRow);
        emptyStack.Add(formatsHint);

        // A thin dashed outline, so the drop target stays visible
        _empty = new Grid
        {
            Children =
            {
                new Border
                {
                    StrokeDashArray = new DoubleCollection { 4, 4 },
                    Stroke = new SolidColorBrush(Theme.Stroke),
                    StrokeThickness = 2,
                    StrokeShape = new RoundRectangle { CornerRadius = 16 },
                    BackgroundColor = Colors.Transparent,
                    InputTransparent = true,
                },
                emptyStack,
            }
        };

        // The list and the empty view share one cell. UpdateState shows the list when the queue
        // has items and the empty view when it has none.
        var queueArea = new Grid { Children = { _list, _empty } };

        // Running
        _progress = new ProgressBar { AutomationId = "Convert_Progress", Progress = 0, IsVisible = false, HeightRequest = 6 };
        // Bound to the AccentColor resource, so a change to that resource recolours the bar
        // without rebuilding it.
        _progress.SetDynamicResource(ProgressBar.ProgressColorProperty, "AccentColor");
        _progressText = Ui.Caption("");
        _progressText.AutomationId = "Convert_ProgressText";
        _start = Ui.Primary("Convert_Start", L.T("START_CONVERT"), Glyphs.Play, 44);
        // StartAsync reaches its _running flag without any await in between, so a double click
        // cannot start two runs.
        _start.Clicked += async (_, _) => await StartAsync();
        _cancel = Ui.Secondary("Convert_Cancel", L.T("CANCEL"), Glyphs.Stop, 44);
        _cancel.IsVisible = false;
        // Only requests cancellation. Buttons and rows are reset by StartAsync's own cleanup once
        // the runner returns.
        _cancel.Clicked += (_, _) => _runCts?.Cancel();
        var runRow = new HorizontalStackLayout { Spacing = 8, VerticalOptions = LayoutOptions.Center };
        runRow.Add(_cancel);
        runRow.Add(_start);
        var progressRow = new Grid
        {
            ColumnDefinitions = { new(GridLength.Star), new(GridLength.Auto) },
            RowDefinitions = { new(GridLength.Auto), new(GridLength.Auto) },
            ColumnSpacing = 14, RowSpacing = 8,
        };
        progressRow.Add(_progress, 0, 0);
        // The bar spans both columns of the first row. The progress text and the run buttons share
        // the second row.
        Grid.SetColumnSpan(_progress, 2);
        progressRow.Add(_progressText, 0, 1);
        progressRow.Add(runRow, 1, 1);

        // Result card
        _resultText = Ui.Text("", 14, Theme.Text);
        _resultText.AutomationId = "Convert_Result";
        _openResult = Ui.Secondary("Convert_OpenFolder", L.T("OPEN_FOLDER"), Glyphs.FolderOpen, height: 34);
        _openResult.Clicked += (_, _) => { if (_lastOutputFolder != null) PlatformBridge.Current.ShowInExplorer(_lastOutputFolder); };
        _clearDone = Ui.Subtle("Convert_ClearDone", L.T("CLEAR_FINISHED"), height: 34);
        _clearDone.Clicked += (_, _) =>
        {
            // Only Done and Skipped rows are dropped; Waiting, Failed and every other state are
            // kept. The filtered copy is a new collection, so the list is rebound.
            _queue = new ObservableCollection<QueueItem>(_queue.Where(q =>
                q.State is not (ItemState.Done or ItemState.Skipped)));
            _list.ItemsSource = _queue;
            _resultCard.IsVisible = false;
            UpdateState();
        };
        var resultActions = new HorizontalStackLayout { Spacing = 6 };
        resultActions.Add(_openResult);
        resultActions.Add(_clearDone);
        var resultGrid = new Grid { ColumnDefinitions = { new(GridLength.Star), new(GridLength.Auto) }, ColumnSpacing = 12 };
        resultGrid.Add(_resultText, 0, 0);
        resultGrid.Add(resultActions, 1, 0);
        _resultCard = Ui.Card(resultGrid, 14, Theme.Surface2, 12);
        // Hidden until ShowResult fills it at the end of a run.
        _resultCard.IsVisible = false;

        // Left column
        var left = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
            },
            RowSpacing = 12,
            Padding = new Thickness(26, 22, 14, 18),
        };
        // The rows are, in order, the header, the queue (which takes the remaining height), the
        // result card and the progress row.
        left.Add(head, 0, 0);
        left.Add(queueArea, 0, 1);
        left.Add(_resultCard, 0, 2);
        left.Add(progressRow, 0, 3);

        // Right column: options
        var rightScroll = new ScrollView { Content = _optionsStack, Padding = new Thickness(14, 22, 22, 18) };
        var right = new Grid { BackgroundColor = Theme.Bg, WidthRequest = 380 };
        right.Children.Add(rightScroll);

        var root = new Grid { ColumnDefinitions = { new(GridLength.Star), new(GridLength.Auto) } };
        root.Add(left, 0, 0);
        root.Add(right, 1, 0);
        Content = root;

        // Narrows the options column to 320 when the page is less than 960 wide, and uses 380
        // otherwise. For example, a page 900 wide leaves 580 for the star-sized queue column.
        SizeChanged += (_, _) => right.WidthRequest = Width < 960 ? 320 : 380;

        // Unsubscribing before subscribing keeps a single handler even if Loaded fires again
        // without an Unloaded in between. When the Pro status changes, the options panel is
        // rebuilt so the Pro badges and locked controls update.
        Loaded += (_, _) => { ProManager.Changed -= BuildOptions; ProManager.Changed += BuildOptions; };
        Unloaded += (_, _) => ProManager.Changed -= BuildOptions;

        // The panel is built once here, so it is filled before the view is first loaded.
        BuildOptions();
        UpdateState();
    }

    /// <summary>
    /// Read-only views of the queue size and the run state for code outside this page.
    /// </summary>
    public int QueueCount => _queue.Count;
    public bool IsRunning => _running;

    // --- Queue ---

    private View MakeRow()
    {
        // Builds the template for one row. Every visible value comes from a binding to the
        // QueueItem (Thumb, Name, Folder, Status, StatusColor, IsWorking, CanRemove), so a row
        // follows its item's state changes and can be rebound to another item.
        var thumb = new Image { Aspect = Aspect.AspectFill, WidthRequest = 46, HeightRequest = 46, BackgroundColor = Theme.Surface2 };
        thumb.SetBinding(Image.SourceProperty, "Thumb");
        var thumbFrame = new Border
        {
            Content = thumb, StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 8 },
            WidthRequest = 46, HeightRequest = 46,
        };
        var name = new Label { FontSize = 14, TextColor = Theme.Text, LineBreakMode = LineBreakMode.MiddleTruncation, MaxLines = 1 };
        name.SetBinding(Label.TextProperty, "Name");
        var folder = new Label { FontSize = 12, TextColor = Theme.TextFaint, LineBreakMode = LineBreakMode.HeadTruncation, MaxLines = 1 };
        folder.SetBinding(Label.TextProperty, "Folder");
        var namesStack = new VerticalStackLayout { Spacing = 1, VerticalOptions = LayoutOptions.Center };
        namesStack.Add(name);
        namesStack.Add(folder);

        var status = new Label { FontSize = 13, VerticalTextAlignment = TextAlignment.Center, HorizontalTextAlignment = TextAlignment.End, MaxLines = 2, LineBreakMode = LineBreakMode.TailTruncation, MaximumWidthRequest = 240 };
        status.SetBinding(Label.TextProperty, "Status");
        status.SetBinding(Label.TextColorProperty, "StatusColor");

        var spinner = new ActivityIndicator { WidthRequest = 16, HeightRequest = 16, IsRunning = true, VerticalOptions = LayoutOptions.Center };
        spinner.SetDynamicResource(ActivityIndicator.ColorProperty, "AccentColor");
        spinner.SetBinding(IsVisibleProperty, "IsWorking");

        var remove = Ui.Icon("Queue_Remove", Glyphs.Close, L.T("REMOVE"), size: 30, glyphSize: 11, filled: false);
        remove.SetBinding(IsVisibleProperty, "CanRemove");
        remove.Clicked += (s, _) =>
        {
            // Reads the row's current BindingContext at click time, because a template row may
            // have been rebound since it was built. CanRemove is checked again in case it changed
            // after the button was shown.
            if (((Button)s).BindingContext is QueueItem q && q.CanRemove)
            {
                _queue.Remove(q);
                UpdateState();
            }
        };

        var grid = new Grid { ColumnDefinitions = { new(GridLength.Auto), new(GridLength.Star), new(GridLength.Auto), new(GridLength.Auto), new(GridLength.Auto) }, ColumnSpacing = 12, Padding = new Thickness(10, 8) };
        grid.Add(thumbFrame, 0, 0);
        grid.Add(namesStack, 1, 0);
        grid.Add(spinner, 2, 0);
        grid.Add(status, 3, 0);
        grid.Add(remove, 4, 0);
        var card = new Border
        {
            Content = grid, BackgroundColor = Theme.Surface, StrokeThickness = 1, Stroke = new SolidColorBrush(Theme.Stroke),
            StrokeShape = new RoundRectangle { CornerRadius = 10 },
        };

        // Right click: show the result / show in folder
        var menu = new MenuFlyout();
        var showResult = new MenuFlyoutItem { Text = L.T("SHOW_RESULT") };
        showResult.Clicked += (_, _) =>
        {
            // Shows the converted file when the item has one, and the source file otherwise.
            if (card.BindingContext is QueueItem q)
                PlatformBridge.Current.ShowInExplorer(q.Output ?? q.Path);
        };
        var showFolder = new MenuFlyoutItem { Text = L.T("SHOW_IN_FOLDER") };
        showFolder.Clicked += (_, _) =>
        {
            // Always shows the source file, whatever the item's state.
            if (card.BindingContext is QueueItem q)
                PlatformBridge.Current.ShowInExplorer(q.Path);
        };
        menu.Add(showResult);
        menu.Add(showFolder);
        FlyoutBase.SetContextFlyout(card, menu);

        var dbl = new TapGestureRecognizer { NumberOfTapsRequired = 2 };
        dbl.Tapped += (_, _) =>
        {
            // The double-click acts only on items that already have an output path.
            if (card.BindingContext is QueueItem { Output: { } o })
                PlatformBridge.Current.ShowInExplorer(o);
        };
        card.GestureRecognizers.Add(dbl);
        return card;
    }

    /// <summary>Requests thumbnails for the rows on screen (and a little beyond).</summary>
    private void RequestThumbs(int first, int last)
    {
        // Widens the requested range by 8 rows above and 16 below the visible range, then clamps
        // it to the queue. For example, rows 20–30 visible in a 100-item queue load rows 12–46,
        // and in a 30-item queue rows 12–29. Math.Max(first, last) keeps the range from going
        // backwards.
        if (_queue.Count == 0) return;
        first = Math.Max(0, first - 8);
        last = Math.Min(_queue.Count - 1, Math.Max(first, last) + 16);
        // Each load is started without awaiting it; every load finishes on its own.
        for (var i = first; i <= last; i++) _ = LoadThumbAsync(_queue[i]);
    }

    private async Task LoadThumbAsync(QueueItem q)
    {
        // The flag is set before the first await, so overlapping scroll events do not start a
        // second load for the same item. It is not cleared here, even when no thumbnail path comes
        // back.
        if (q.ThumbRequested) return;
        q.ThumbRequested = true;
        // Peek is tried first and GetAsync is the fallback. Both receive the path, size and
        // modification time from the item.
        var path = _thumbs.Peek(q.Path, q.Bytes, q.Modified)
                   ?? await _thumbs.GetAsync(q.Path, q.Bytes, q.Modified, CancellationToken.None);
        // The image source is assigned on the main thread because the await may resume on another
        // thread and Thumb feeds a binding.
        if (path != null) MainThread.BeginInvokeOnMainThread(() => q.Thumb = ImageSource.FromFile(path));
    }

    /// <summary>
    /// Accepts files and folders in any mix. The input is copied to a list so the enumerable is
    /// read once, and an empty input returns at once.
    /// </summary>
    public async Task AddPathsAsync(IEnumerable<string> paths)
    {
        var input = paths.ToList();
        if (input.Count == 0) return;
        // Both settings are read here, on the UI thread, before the background task starts. skip
        // is the current output subfolder name, which is passed on to the folder scanner.
        var recursive = AppSettings.AddFolderRecursive;
        var skip = _o.SubfolderName;
        // Incremented inside the background task and read only after that task has been awaited.
        var unsupported = 0;
        // Reading folders and sorting run off the UI thread: neither the disk nor a large list may block it.
        var found = await Task.Run(() =>
        {
            var local = new List<(PhotoFile File, string? Root)>();
            foreach (var p in input)
            {
                // Each path has its own try block, so one unreadable path does not stop the
                // others. For a folder, files collected before a failure stay in the list.
                try
                {
                    if (Directory.Exists(p))
                        foreach (var f in FolderScanner.Scan(p, recursive, CancellationToken.None, skip))
                            local.Add((f, p)); // the root, for the relative path of output in subfolders
                    else if (File.Exists(p))
                    {
                        // Only directly picked files are checked against the supported formats
                        // here. Files found inside folders are taken as FolderScanner returns
                        // them.
                        if (!Formats.IsSupported(p)) { unsupported++; continue; }
                        var fi = new FileInfo(p);
                        // Single files carry a null root, so they have no relative path below a
                        // scanned folder.
                        local.Add((new PhotoFile(p, fi.Name, fi.Length, fi.LastWriteTime), null));
                    }
                }
                catch { /* an inaccessible path is skipped */ }
            }
            return local;
        });
        // Paths are compared without regard to case, both against the existing queue and against
        // each other. A file picked directly and also reached through its folder is therefore
        // queued once.
        var known = new HashSet<string>(_queue.Select(q => q.Path), StringComparer.OrdinalIgnoreCase);
        var roots = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        // TryAdd keeps the first root seen for each path. For example, a file reached through two
        // overlapping folders keeps the root of the folder listed first.
        foreach (var (f, root) in found) roots.TryAdd(f.Path, root);

        var added = new List<QueueItem>();
        // Only the newly found files are sorted by name and appended; existing rows keep their
        // order. BatchRunning copies the current run state, so rows added during a run match the
        // others.
        foreach (var f in FolderScanner.Sort(found.Select(x => x.File), SortOrder.Name))
            if (known.Add(f.Path)) added.Add(new QueueItem(f.Path, roots[f.Path], f.Bytes, f.Modified) { BatchRunning = _running });

        var n = added.Count;
        // Adding thousands of rows one by one is slow for an ObservableCollection: build it once.
        if (n > 50)
        {
            // More than 50 new rows rebuild the collection as the old rows followed by the new
            // ones, and the list is rebound. 50 or fewer are added one at a time to the existing
            // collection.
            _queue = new ObservableCollection<QueueItem>(_queue.Concat(added));
            _list.ItemsSource = _queue;
        }
        else
            foreach (var q in added) _queue.Add(q);
        // A stale result card is hidden only when something was actually added.
        if (n > 0) _resultCard.IsVisible = false;
        UpdateState();
        // Loads thumbnails for the first rows straight away, because no scroll event may follow
        // the add.
        RequestThumbs(0, 40);

        // There are three messages: nothing added; the added count together with the unsupported
        // count, shown even when the added count is 0; or the added count alone. For example, 12
        // picked files with 2 unsupported and 3 already queued give 7 added and 2 unsupported.
        if (n == 0 && unsupported == 0) _host.Toast(L.T("NOTHING_ADDED"));
        else if (unsupported > 0) _host.Toast($"{L.P("N_ADDED", n)} · {L.P("N_UNSUPPORTED", unsupported)}");
        else _host.Toast(L.P("N_ADDED", n));
    }

    private void UpdateState()
    {
        // Recomputes every count and state from the queue after any change. Only Waiting and
        // Failed rows count as left to convert. The start label names a count only when part of
        // the queue is left; for example, 10 rows with 3 done show 7, while 10 waiting rows use
        // the plain label.
        var total = _queue.Count;
        var size = _queue.Sum(q => q.Bytes);
        var todo = _queue.Count(q => q.State is ItemState.Waiting or ItemState.Failed);
        _count.Text = total == 0 ? L.T("QUEUE_EMPTY_COUNT") : $"{L.P("N_PHOTOS", total)} · {Fmt.Bytes(size)}";
        _empty.IsVisible = total == 0;
        _list.IsVisible = total > 0;
        _start.IsEnabled = !_running && todo > 0;
        _start.Text = todo > 0 && todo != total ? L.P("START_CONVERT_N", todo) : L.T("START_CONVERT");
        _clearAll.IsEnabled = !_running && total > 0;
        _addFiles.IsEnabled = _addFolder.IsEnabled = !_running;
        // Without Pro, more than 5 rows left shows the free limit of 5 as a hint. The text is
        // cleared only while idle, so this method never overwrites a run's progress text.
        if (!_running && total > 0 && !ProManager.IsPro && todo > 5)
            _progressText.Text = L.F("FREE_LIMIT_HINT", 5);
        else if (!_running) _progressText.Text = "";
    }

    // --- Conversion ---

    /// <param name="optionsOverride">A start limited to free settings (e.g. "first 5").
    /// The user's choice stays as it is; this applies to one run only.</param>
    private async Task StartAsync(bool firstOnly = false, ConvertOptions? optionsOverride = null)
    {
        if (_running) return;
        // Normalized is applied to an override as well as to _o. The user's _o is not replaced
        // here.
        var o = (optionsOverride ?? _o).Normalized();
        // Failed rows are retried together with the waiting ones.
        var todo = _queue.Where(q => q.State is ItemState.Waiting or ItemState.Failed).ToList();
        if (todo.Count == 0) return;

        // Pro limits.
        if (!ProManager.IsPro)
        {
            // A non-null result is used as the reason key for the Pro dialog. The dialog's
            // alternative calls StartAsync again with the FreeOnly options and the same firstOnly,
            // so that second pass can still hit the batch limit below.
            var locked = o.ProFeature();
            if (locked != null)
            {
                var free = o.FreeOnly();
                _host.ShowPro(new ProRequest(locked) { AlternativeKey = "USE_FREE_SETTINGS", Alternative = () => StartAsync(firstOnly, free) });
                return;
            }
            const int freeLimit = 5;
            // A larger batch gets an offer to convert only the first 5 rows. Accepting calls
            // StartAsync again with firstOnly set and the same normalized options, which skips
            // this prompt and takes the first 5 in queue order. For example, with 12 rows left,
            // rows 1–5 are converted and 7 stay waiting.
            if (todo.Count > freeLimit && !firstOnly)
            {
                _host.ShowPro(new ProRequest("PRO_REASON_BATCH", freeLimit)
                {
                    AlternativeKey = "CONVERT_FIRST_N",
                    AlternativeArgs = new object[] { freeLimit },
                    Alternative = () => StartAsync(firstOnly: true, optionsOverride: o),
                });
                return;
            }
            if (todo.Count > freeLimit) todo = todo.Take(freeLimit).ToList();
        }

        _running = true;
        // Every row is flagged as part of a batch, not just the rows in this run. SetWaiting then
        // resets the chosen rows, failed ones included, before they start.
        foreach (var q in _queue) q.BatchRunning = true;
        foreach (var q in todo) q.SetWaiting();
        _runCts = new CancellationTokenSource();
        var ct = _runCts.Token;

        _start.IsVisible = false;
        _cancel.IsVisible = true;
        _progress.IsVisible = true;
        _progress.Progress = 0;
        _resultCard.IsVisible = false;
        UpdateState();

        var started = DateTime.UtcNow;
        var finished = 0;
        _progressText.Text = L.F("PROGRESS", 0, todo.Count.ToString("N0", L.Culture), "");
        var items = todo.Select(q => new BatchItem(q.Path, q.Root)).ToList();
        BatchSummary sum;
        try
        {
            // A single combined PDF is made only for PDF output with the combine setting on and at
            // least two items. A single item goes through the normal runner.
            sum = o.Format == OutFormat.Pdf && AppSettings.PdfCombine && items.Count > 1
                ? await BatchRunner.CombinePdfAsync(items, o,
                    started: i => MainThread.BeginInvokeOnMainThread(() => todo[i].SetWorking()),
                    finished: (i, r) => MainThread.BeginInvokeOnMainThread(() =>
                    {
                        todo[i].SetResult(r);
                        // finished changes only inside these main-thread callbacks, so it needs no
                        // lock. Time left is the average time per finished item multiplied by the
                        // items remaining; for example, 20 s for 4 of 10 items gives 5 s × 6 = 30
                        // s. The time-left part is blank once the last item is done.
                        _progress.Progress = (double)(++finished) / todo.Count;
                        var elapsed = DateTime.UtcNow - started;
                        var left = finished > 0 ? TimeSpan.FromSeconds(elapsed.TotalSeconds / finished * (todo.Count - finished)) : TimeSpan.Zero;
                        _progressText.Text = L.F("PROGRESS", finished.ToString("N0", L.Culture), todo.Count.ToString("N0", L.Culture), finished < todo.Count ? L.F("TIME_LEFT", Fmt.Duration(left)) : "");
                    }),
                    ct)
                : await BatchRunner.RunAsync(items, o,
                    started: i => MainThread.BeginInvokeOnMainThread(() => todo[i].SetWorking()),
                    finished: (i, r) => MainThread.BeginInvokeOnMainThread(() =>
                    {
                        todo[i].SetResult(r);
                        // Uses the same progress and time-left arithmetic as the combined-PDF
                        // branch.
                        _progress.Progress = (double)(++finished) / todo.Count;
                        var elapsed = DateTime.UtcNow - started;
                        var left = finished > 0 ? TimeSpan.FromSeconds(elapsed.TotalSeconds / finished * (todo.Count - finished)) : TimeSpan.Zero;
                        _progressText.Text = L.F("PROGRESS", finished.ToString("N0", L.Culture), todo.Count.ToString("N0", L.Culture), finished < todo.Count ? L.F("TIME_LEFT", Fmt.Duration(left)) : "");
                    }), ct);
        }
        catch (Exception ex)
        {
            // An exception from the runner counts the whole batch as failed and shows its message.
            // Rows keep whatever state their callbacks had already set.
            sum = new BatchSummary { Failed = items.Count };
            _host.Toast(ex.Message);
        }
        await Task.Delay(50); // finish once the last progress callback has run

        _running = false;
        foreach (var q in _queue)
        {
            q.BatchRunning = false;
            // Rows still marked Working after the run did not finish, for example after a cancel.
            // They go back to Waiting so the next start includes them.
            if (q.State == ItemState.Working) q.SetWaiting(); // if it was stopped
        }
        _start.IsVisible = true;
        _cancel.IsVisible = false;
        _progress.IsVisible = false;

        ShowResult(sum, o);
        UpdateState();

        // The review prompt needs a batch that was not canceled, had no failures and finished at
        // least 3 items.
        if (!sum.Canceled && sum.Failed == 0 && sum.Done >= 3) ReviewPrompt.OnGoodBatch();
        // Opens the combined PDF when one was made, and the output folder otherwise.
        if (!sum.Canceled && sum.Done > 0 && AppSettings.OpenFolderWhenDone && sum.OutputFolder != null)
            PlatformBridge.Current.ShowInExplorer(sum.CombinedPdf ?? sum.OutputFolder);
    }

    private void ShowResult(BatchSummary s, ConvertOptions o)
    {
        // The parts are joined with " · " into one line. A second line with input size, output
        // size and change is added only for separate outputs with a known input size.
        _lastOutputFolder = s.CombinedPdf ?? s.OutputFolder;
        var parts = new List<string>();
        // For a combined PDF, the done count is shown as the number of pages.
        if (s.CombinedPdf != null) parts.Add(L.F("RESULT_PDF", Path.GetFileName(s.CombinedPdf), L.P("N_PAGES", s.Done)));
        else if (s.Done > 0) parts.Add(L.P("RESULT_DONE", s.Done));
        if (s.Skipped > 0) parts.Add(L.P("RESULT_SKIPPED", s.Skipped));
        if (s.Failed > 0) parts.Add(L.P("RESULT_FAILED", s.Failed));
        if (s.Canceled) parts.Add(L.T("RESULT_CANCELED"));
        var text = string.Join(" · ", parts);
        if (s.Done > 0 && s.InBytes > 0 && s.CombinedPdf == null)
            text += "\n" + L.F("RESULT_SIZES", Fmt.Bytes(s.InBytes), Fmt.Bytes(s.OutBytes), Fmt.Change(s.InBytes, s.OutBytes));
        _resultText.Text = text;
        // The open button is hidden when the run produced no output path.
        _openResult.IsVisible = _lastOutputFolder != null;
        _resultCard.IsVisible = true;
        _progressText.Text = "";
    }

    // --- Options ---

    private void Save()
    {
        // Persists the whole options object. A running watch service is restarted on every save.
        AppSettings.Options = _o;
        if (WatchService.IsRunning) WatchService.Restart();
    }

    /// <summary>
    /// Opens the Pro dialog and returns true when Pro is missing; every caller stops at once on
    /// true.
    /// </summary>
    private bool NeedsPro(string reasonKey)
    {
        if (ProManager.IsPro) return false;
        _host.ShowPro(new ProRequest(reasonKey));
        return true;
    }

    private void BuildOptions()
    {
        // Pro status is read once per build, so the chip badges and the locked controls show the
        // state at build time. ProManager.Changed triggers a fresh build.
        var pro = ProManager.IsPro;
        // Every rebuild first normalizes the options. Pro-only settings stay as chosen (Pro is
        // read after the views are built); without Pro, StartAsync offers the free settings.
        _o = _o.Normalized();

        // The whole panel is rebuilt each time. Controls that depend on other options, such as
        // quality, target size and location details, only appear or disappear through this
        // rebuild, so most chip handlers call BuildOptions after Save.
        _optionsStack.Children.Clear();

        // Output
        var fmts = Enum.GetValues<OutFormat>();
        var fmt = Ui.ChipGroup(
            "Opt_Format",
            fmts.Select(Formats.Label).ToList(), Array.IndexOf(fmts, _o.Format),
            onChange: i =>
            {
                var f = fmts[i];
                // A Pro-only format without Pro opens the dialog and leaves _o unchanged.
                if (Formats.IsPro(f) && NeedsPro("PRO_REASON_FORMAT")) return;
                _o.Format = f;
                Save();
                BuildOptions();
            },
            isPro: i => !pro && Formats.IsPro(fmts[i])).Item1;
        var formatSec = Section(L.T("OPT_FORMAT"), fmt);
        formatSec.Add(Ui.Caption(FormatHint(_o.Format)));
        // Combines two or more pages into a single PDF file.
        if (_o.Format == OutFormat.Pdf)
        {
            var (combineRow, combineSwitch) = Ui.SwitchRow(
                "Opt_PdfCombine",
                L.T("OPT_PDF_COMBINE"),
                L.T("OPT_PDF_COMBINE_SUB"),
                AppSettings.PdfCombine);
            // Stored in AppSettings, not in _o, so it goes through neither Save nor the
            // watch-service restart.
            combineSwitch.Toggled += (_, e) => AppSettings.PdfCombine = e.Value;
            formatSec.Add(combineRow);
        }
        _optionsStack.Add(Card(formatSec));

        // Quality
        if (Formats.HasQuality(_o.Format))
        {
            var qValue = Ui.Text(_o.Quality.ToString(L.Culture), 14, Theme.Text, FontAttributes.Bold);
            var qSlider = new Slider { AutomationId = "Opt_Quality", Minimum = 1, Maximum = 100, Value = _o.Quality };
            qSlider.SetDynamicResource(Slider.MinimumTrackColorProperty, "AccentColor");
            qSlider.SetDynamicResource(Slider.ThumbColorProperty, "AccentColor");
            SemanticProperties.SetDescription(qSlider, L.T("OPT_QUALITY"));
            qSlider.ValueChanged += (_, e) =>
            {
                // The value is rounded to an integer from 1 to 100 and shown live, but it is saved
                // only when the drag ends.
                _o.Quality = (int)Math.Round(e.NewValue);
                qValue.Text = _o.Quality.ToString(L.Culture);
            };
            qSlider.DragCompleted += (_, _) => Save();
            var qHeader = new Grid { ColumnDefinitions = { new(GridLength.Star), new(GridLength.Auto) } };
            qHeader.Add(Ui.SectionTitle(L.T("OPT_QUALITY")), 0, 0);
            qHeader.Add(qValue, 1, 0);
            var qStack = new VerticalStackLayout { Spacing = 6 };
            qStack.Add(qHeader);
            qStack.Add(qSlider);
            qStack.Add(Ui.Caption(L.T("OPT_QUALITY_SUB")));
            _optionsStack.Add(Card(qStack));
        }

        // Resizing
        var resizeNames = new[] { L.T("SIZE_ORIGINAL"), L.T("SIZE_LONG_EDGE"), L.T("SIZE_PERCENT"), L.T("SIZE_FIT") };
        var resize = Ui.ChipGroup(
            "Opt_Size",
            resizeNames, (int)_o.Resize,
            onChange: i =>
            {
                // The chip index is cast straight to ResizeMode, so the names must stay in the
                // enum's order. Any mode except the first needs Pro.
                if (i != 0 && NeedsPro("PRO_REASON_RESIZE")) return;
                _o.Resize = (ResizeMode)i; Save(); BuildOptions();
            },
            isPro: i => !pro && i != 0).Item1;
        var sizeSec = Section(L.T("OPT_SIZE"), resize);
        switch (_o.Resize)
        {
            case ResizeMode.LongEdge:
                {
                    var (box, e) = Ui.NumberBox("Opt_LongEdge", _o.LongEdge, L.T("UNIT_PX"));
                    // Committed when the entry loses focus. ReadInt receives the current value as
                    // a fallback and the bounds 16–30000, and the entry is then rewritten with the
                    // stored value.
                    e.Unfocused += (_, _) => { _o.LongEdge = Ui.ReadInt(e, _o.LongEdge, 16, 30000); e.Text = _o.LongEdge.ToString(); Save(); };
                    sizeSec.Add(box);
                    sizeSec.Add(Ui.Caption(L.T("SIZE_LONG_EDGE_SUB")));
                    break;
                }
            case ResizeMode.Percent:
                {
                    var (box, e) = Ui.NumberBox("Opt_Percent", _o.Percent, "%");
                    // Same commit pattern, with bounds of 1–400 percent.
                    e.Unfocused += (_, _) => { _o.Percent = Ui.ReadInt(e, _o.Percent, 1, 400); e.Text = _o.Percent.ToString(); Save(); };
                    sizeSec.Add(box);
                    break;
                }
            case ResizeMode.Fit:
                {
                    var (wBox, w) = Ui.NumberBox("Opt_FitW", _o.FitWidth, "×", 80);
                    var (hBox, h) = Ui.NumberBox("Opt_FitH", _o.FitHeight, L.T("UNIT_PX"), 80);
                    // Width and height are committed separately, each with bounds of 16–30000
                    // pixels.
                    w.Unfocused += (_, _) => { _o.FitWidth = Ui.ReadInt(w, _o.FitWidth, 16, 30000); w.Text = _o.FitWidth.ToString(); Save(); };
                    h.Unfocused += (_, _) => { _o.FitHeight = Ui.ReadInt(h, _o.FitHeight, 16, 30000); h.Text = _o.FitHeight.ToString(); Save(); };
                    var pair = new HorizontalStackLayout { Spacing = 8 };
                    pair.Add(wBox);
                    pair.Add(hBox);
                    sizeSec.Add(pair);
                    sizeSec.Add(Ui.Caption(L.T("SIZE_FIT_SUB")));
                    break;
                }
        }
        // The target size appears only for formats that have a quality setting, with PDF excluded.
        if (Formats.HasQuality(_o.Format) && _o.Format != OutFormat.Pdf)
        {
            var (limitRow, limitSwitch) = Ui.SwitchRow(
                "Opt_Target",
                L.T("OPT_TARGET"),
                L.T("OPT_TARGET_SUB"),
                _o.TargetKb > 0);
            sizeSec.Add(Ui.WithPro(limitRow, !pro));
            limitSwitch.Toggled += (_, e) =>
            {
                // Without Pro the switch is turned back off. Resetting it raises Toggled again
                // with false, which stores 0, saves and rebuilds.
                if (e.Value && NeedsPro("PRO_REASON_TARGET")) { limitSwitch.IsToggled = false; return; }
                // A positive TargetKb means the limit is on and 0 means it is off. Switching it on
                // uses 500 KB unless a positive value is already stored.
                _o.TargetKb = e.Value ? (_o.TargetKb > 0 ? _o.TargetKb : 500) : 0;
                Save(); BuildOptions();
            };
            if (_o.TargetKb > 0)
            {
                var (box, e) = Ui.NumberBox("Opt_TargetKb", _o.TargetKb, L.T("UNIT_KB"));
                // Committed on losing focus, with bounds of 5–1000000 KB.
                e.Unfocused += (_, _) => { _o.TargetKb = Ui.ReadInt(e, _o.TargetKb, 5, 1000000); e.Text = _o.TargetKb.ToString(); Save(); };
                sizeSec.Add(box);
            }
        }
        _optionsStack.Add(Card(sizeSec));

        // Profile and metadata
        var metaNames = new[] { L.T("META_KEEP"), L.T("META_NO_LOCATION"), L.T("META_NONE") };
        var meta = Ui.ChipGroup(
            "Opt_Meta",
            metaNames, (int)_o.Metadata,
            onChange: i =>
            {
                // Cast straight to MetaMode, so the names follow the enum's order. Any choice
                // except keeping everything needs Pro.
                if (i != 0 && NeedsPro("PRO_REASON_METADATA")) return;
                _o.Metadata = (MetaMode)i; Save(); BuildOptions();
            },
            isPro: i => !pro && i != 0).Item1;
        var metaSec = Section(L.T("OPT_METADATA"), meta);
        metaSec.Add(Ui.Caption(_o.Metadata switch
        {
            MetaMode.RemoveLocation => L.T("META_NO_LOCATION_SUB"),
            MetaMode.RemoveAll => L.T("META_NONE_SUB"),
            _ => L.T("META_KEEP_SUB")
        }));
        var (srgbRow, srgb) = Ui.SwitchRow("Opt_Srgb", L.T("OPT_SRGB"), L.T("OPT_SRGB_SUB"), _o.ToSrgb);
        // Saved at once. This switch and the dates switch below do not rebuild the panel, because
        // nothing else depends on them.
        srgb.Toggled += (_, e) => { _o.ToSrgb = e.Value; Save(); };
        metaSec.Add(srgbRow);
        var (datesRow, dates) = Ui.SwitchRow("Opt_Dates", L.T("OPT_DATES"), null, _o.KeepDates);
        dates.Toggled += (_, e) => { _o.KeepDates = e.Value; Save(); };
        metaSec.Add(datesRow);
        _optionsStack.Add(Card(metaSec));

        // Save location
        var placeNames = new[] { L.T("PLACE_SUBFOLDER"), L.T("PLACE_SAME"), L.T("PLACE_CUSTOM") };
        var place = Ui.ChipGroup(
            "Opt_Place",
            placeNames, (int)_o.Place,
            onChange: async i =>
            {
                // Custom needs a folder first. If the picker is canceled, the panel is rebuilt so
                // the chips show the stored place again, and _o stays untouched.
                if ((OutputPlace)i == OutputPlace.Custom)
                {
                    var f = await PlatformBridge.Current.PickFolderAsync();
                    if (string.IsNullOrEmpty(f)) { BuildOptions(); return; }
                    _o.CustomFolder = f;
                }
                _o.Place = (OutputPlace)i;
                Save();
                BuildOptions();
            }).Item1;
        var placeSec = Section(L.T("OPT_SAVE_TO"), place);
        if (_o.Place == OutputPlace.Subfolder)
        {
            var name = new Entry { AutomationId = "Opt_Subfolder", Text = _o.SubfolderName, FontSize = 14, TextColor = Theme.Text, BackgroundColor = Theme.Surface2 };
            SemanticProperties.SetDescription(name, L.T("PLACE_SUBFOLDER_NAME"));
            name.Unfocused += (_, _) =>
            {
                // The name is trimmed and sanitized. A blank result falls back to "Converted", and
                // the entry then shows the value that was stored.
                var clean = Engine.NamePattern.SanitizeName((name.Text ?? "").Trim());
                _o.SubfolderName = string.IsNullOrWhiteSpace(clean) ? "Converted" : clean;
                name.Text = _o.SubfolderName;
                Save();
            };
            placeSec.Add(Ui.Caption(L.T("PLACE_SUBFOLDER_NAME")));
            placeSec.Add(name);
        }
        else if (_o.Place == OutputPlace.Custom)
        {
            var path = Ui.Text(_o.CustomFolder, 13, Theme.Text);
            path.LineBreakMode = LineBreakMode.MiddleTruncation;
            path.MaxLines = 2;
            var change = Ui.Subtle("Opt_ChangeFolder", L.T("CHANGE"), Glyphs.FolderOpen, 32);
            change.HorizontalOptions = LayoutOptions.Start;
            change.Clicked += async (_, _) =>
            {
                var f = await PlatformBridge.Current.PickFolderAsync();
                if (string.IsNullOrEmpty(f)) return;
                // A canceled pick keeps the current folder. A new folder is saved and the panel is
                // rebuilt to show the new path.
                _o.CustomFolder = f; Save(); BuildOptions();
            };
            placeSec.Add(path);
            placeSec.Add(change);
            var (structRow, structSwitch) = Ui.SwitchRow("Opt_KeepStructure", L.T("OPT_KEEP_STRUCTURE"), L.T("OPT_KEEP_STRUCTURE_SUB"), _o.KeepStructure);
            structSwitch.Toggled += (_, e) => { _o.KeepStructure = e.Value; Save(); };
            placeSec.Add(structRow);
        }
        else
        {
            placeSec.Add(Ui.Caption(L.T("PLACE_SAME_SUB")));
        }
        var (recRow, recSwitch) = Ui.SwitchRow("Opt_AddRecursive", L.T("OPT_ADD_RECURSIVE"), null, AppSettings.AddFolderRecursive);
        // Stored in AppSettings and read by AddPathsAsync on the next folder add.
        recSwitch.Toggled += (_, e) => AppSettings.AddFolderRecursive = e.Value;
        placeSec.Add(recRow);
        _optionsStack.Add(Card(placeSec));

        // Naming
        var nameSec = Section(L.T("OPT_NAMES"), null);
        // Disabled without Pro; the overlay built below receives its taps instead.
        var pattern = new Entry { AutomationId = "Opt_Pattern", Text = _o.NamePattern, FontSize = 14, TextColor = Theme.Text, BackgroundColor = Theme.Surface2, IsEnabled = pro };
        SemanticProperties.SetDescription(pattern, L.T("OPT_NAMES"));
        var preview = Ui.Caption("");

        void RenderPreview()
        {
            // The preview uses the first queued file, or a sample name when the queue is empty,
            // with fixed sample dimensions, the current time, index 0 and a count of at least 1.
            var sample = _queue.FirstOrDefault()?.Path ?? "IMG_4521.HEIC";
            var name = Engine.NamePattern.Apply(pattern.Text ?? "", sample,
                index: 0, count: Math.Max(_queue.Count, 1), when: DateTime.Now, srcW: 4032, srcH: 3024);
            preview.Text = L.F("NAME_PREVIEW", name + Formats.Extension(_o.Format));
        }

        // The preview follows every keystroke, but the pattern is saved only when the entry loses
        // focus. A blank pattern becomes "{name}".
        pattern.TextChanged += (_, _) => RenderPreview();
        pattern.Unfocused += (_, _) =>
        {
            _o.NamePattern = string.IsNullOrWhiteSpace(pattern.Text) ? "{name}" : pattern.Text.Trim();
            pattern.Text = _o.NamePattern;
            Save();
        };
        View patternView = pattern;
        if (!pro)
        {
            var grid = new Grid();
            grid.Add(pattern);
            // A transparent box lies over the disabled entry and turns taps into the Pro dialog.
            var catcher = new BoxView { Color = Colors.Transparent };
            var tap = new TapGestureRecognizer();
            tap.Tapped += (_, _) => NeedsPro("PRO_REASON_RENAME");
            catcher.GestureRecognizers.Add(tap);
            grid.Add(catcher);
            patternView = Ui.WithPro(grid, true);
        }
        nameSec.Add(patternView);
        var tokens = new FlexLayout { Wrap = Microsoft.Maui.Layouts.FlexWrap.Wrap };
        foreach (var t in Engine.NamePattern.Tokens)
        {
            var chip = Ui.Chip("Opt_Token", t, false);
            chip.FontSize = 12;
            chip.Margin = new Thickness(0, 0, 6, 6);
            chip.Clicked += (_, _) =>
            {
                if (NeedsPro("PRO_REASON_RENAME")) return;
                // Tokens are appended to the end of the pattern, each prefixed with "_" except
                // "{name}" itself. For example, "{name}" followed by another token becomes
                // "{name}_" plus that token. The pattern is saved at once, without the trimming
                // done on losing focus.
                pattern.Text = (pattern.Text ?? "") + (t == "{name}" ? t : "_" + t);
                _o.NamePattern = pattern.Text;
                Save();
            };
            tokens.Add(chip);
        }
        nameSec.Add(tokens);
        nameSec.Add(preview);
        RenderPreview();
        var existNames = new[] { L.T("EXISTS_RENAME"), L.T("EXISTS_OVERWRITE"), L.T("EXISTS_SKIP") };
        var exist = Ui.ChipGroup(
            "Opt_Exists",
            existNames,
            (int)_o.OnExisting,
            i =>
            {
                // Cast straight to Collision, so the names must follow the enum's order. This
                // choice is not Pro-gated.
                _o.OnExisting = (Collision)i;
                Save();
                BuildOptions();
            }).Item1;
        nameSec.Add(Ui.Caption(L.T("OPT_EXISTS")));
        nameSec.Add(exist);
        _optionsStack.Add(Card(nameSec));

        // Watch folder
        _optionsStack.Add(Card(BuildWatch(pro)));
    }

    private VerticalStackLayout BuildWatch(bool pro)
    {
        // Builds the watch-folder card. It edits AppSettings and WatchService directly rather than
        // _o.
        var stack = new VerticalStackLayout { Spacing = 10 };
        var title = new HorizontalStackLayout { Spacing = 8 };
        title.Add(Ui.SectionTitle(L.T("WATCH_TITLE")));
        if (!pro) title.Add(Ui.ProChip(10));
        stack.Add(title);
        stack.Add(Ui.Caption(L.T("WATCH_SUB")));

        // The switch starts on only when Pro is present and watching is enabled in the settings.
        var (row, sw) = Ui.SwitchRow("Opt_Watch", L.T("WATCH_ON"), null, pro && AppSettings.WatchOn);
        stack.Add(row);
        var folder = Ui.Text(string.IsNullOrEmpty(AppSettings.WatchFolder) ? L.T("WATCH_NO_FOLDER") : AppSettings.WatchFolder, 13, Theme.Text);
        folder.LineBreakMode = LineBreakMode.MiddleTruncation;
        folder.MaxLines = 2;
        var pick = Ui.Subtle("Opt_WatchFolder", L.T("CHOOSE_FOLDER"), Glyphs.FolderOpen, 32);
        pick.HorizontalOptions = LayoutOptions.Start;
        var status = Ui.Caption(WatchStatus());

        sw.Toggled += async (_, e) =>
        {
            // Enabling needs Pro and an existing folder. Without a folder the picker opens, and
            // canceling it turns the switch back off. Each reset raises Toggled again with false,
            // which stores WatchOn as false and syncs the service.
            if (e.Value && NeedsPro("PRO_REASON_WATCH")) { sw.IsToggled = false; return; }
            if (e.Value && (string.IsNullOrEmpty(AppSettings.WatchFolder) || !Directory.Exists(AppSettings.WatchFolder)))
            {
                var f = await PlatformBridge.Current.PickFolderAsync();
                if (string.IsNullOrEmpty(f)) { sw.IsToggled = false; return; }
                AppSettings.WatchFolder = f;
                folder.Text = f;
            }
            // The setting is written before WatchService.Sync runs, and the status line is read
            // again afterwards.
            AppSettings.WatchOn = e.Value;
            WatchService.Sync();
            status.Text = WatchStatus();
        };
        pick.Clicked += async (_, _) =>
        {
            // Choosing a folder also needs Pro. A new folder restarts the service and refreshes
            // the status line.
            if (NeedsPro("PRO_REASON_WATCH")) return;
            var f = await PlatformBridge.Current.PickFolderAsync();
            if (string.IsNullOrEmpty(f)) return;
            AppSettings.WatchFolder = f;
            folder.Text = f;
            WatchService.Restart();
            status.Text = WatchStatus();
        };
        var (recRow, rec) = Ui.SwitchRow("Opt_WatchRecursive", L.T("WATCH_RECURSIVE"), null, AppSettings.WatchRecursive);
        // Not Pro-gated. Every change restarts the watch service.
        rec.Toggled += (_, e) => { AppSettings.WatchRecursive = e.Value; WatchService.Restart(); };
        stack.Add(folder);
        stack.Add(pick);
        stack.Add(recRow);
        stack.Add(status);
        return stack;
    }

    private static string WatchStatus()
    {
        // Reports stopped or running, and adds the converted count when it is above 0.
        if (!WatchService.IsRunning) return L.T("WATCH_STOPPED");
        var s = L.T("WATCH_RUNNING");
        if (WatchService.Converted > 0) s += $" · {L.P("RESULT_DONE", WatchService.Converted)}";
        return s;
    }

    /// <summary>
    /// A format not listed here gets an empty hint.
    /// </summary>
    private static string FormatHint(OutFormat f) => f switch
    {
        OutFormat.Jpeg => L.T("FMT_JPG_SUB"),
        OutFormat.Png => L.T("FMT_PNG_SUB"),
        OutFormat.Webp => L.T("FMT_WEBP_SUB"),
        OutFormat.Avif => L.T("FMT_AVIF_SUB"),
        OutFormat.Tiff => L.T("FMT_TIFF_SUB"),
        OutFormat.Bmp => L.T("FMT_BMP_SUB"),
        OutFormat.Gif => L.T("FMT_GIF_SUB"),
        OutFormat.Pdf => L.T("FMT_PDF_SUB"),
        _ => "",
    };

    /// <summary>
    /// A null body gives a section that holds only its title.
    /// </summary>
    private static VerticalStackLayout Section(string title, View? body)
    {
        var s = new VerticalStackLayout { Spacing = 10 };
        s.Add(Ui.SectionTitle(title));
        if (body != null) s.Add(body);
        return s;
    }

    private static Border Card(View content) => Ui.Card(content, 16, Theme.Surface, 14);

    // --- Hotkeys ---

    public bool HandleKey(HotkeyEventArgs e)
    {
        // Keys typed into a text box are left alone. Returning true marks the key as handled.
        if (e.InTextBox) return false;
        if (e.Ctrl && e.Key == "Enter" && !_running)
        {
            // StartAsync applies the same checks and Pro limits as the Start button.
            _ = StartAsync();
            return true;
        }
        if (e.Key == "Escape" && _running)
        {
            // Escape only requests cancellation; the run's own cleanup resets the page.
            _runCts?.Cancel();
            return true;
        }
        return false;
    }
}
