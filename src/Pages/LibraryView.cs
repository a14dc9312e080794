/*
 * Builds a photo-library browser in code: a header with open buttons, a toolbar with filter chips,
 * sort picker, subfolder toggle and select button, a selection bar, a tile grid layered with an
 * empty panel and a spinner, and a status line. OpenFolder or ShowFiles picks the source, Reload
 * scans it on a background task into _all, and ApplyView filters and sorts that into PhotoItem
 * wrappers bound to the grid. Thumbnails then load lazily around the visible range, with a delayed
 * prefetch of the rest. Two cancellation sources let each newer scan or view make older work
 * stale, and the select-mode flag is shared by tiles, the selection bar and the toggle button.
 * LoadInitial is the entry point for the first show, and HandleKey handles keyboard shortcuts.
 */
using Microsoft.Maui.Controls.Shapes;
using Photoport.Engine;
using Photoport.Services;

namespace Photoport.Pages
{
    public sealed class LibraryView : ContentView
    {
        /// <summary>
        /// Receives the calls that leave this view: adding to the queue, opening the viewer and
        /// showing toasts.
        /// </summary>
        private readonly IHost _host;
        /// <summary>
        /// Looked up by LoadThumbAsync with path, size and modified time.
        /// </summary>
        private readonly ThumbCache _thumbs;
        private readonly Label _title;
        private readonly Label _folderLabel;
        private readonly Label _status;
        private readonly Label _emptyTitle;
        private readonly Label _emptyText;
        private readonly CollectionView _grid;
        private readonly GridItemsLayout _layout;
        private readonly Grid _empty;
        private readonly Grid _selectBar;
        private readonly ActivityIndicator _busy;
        private readonly Button _selectToggle;
        private readonly Button _convertSelected;
        private readonly Button _subfolders;
        private readonly Button _recentButton;
        private readonly Picker _sort;
        /// <summary>
        /// Callback returned by the chip group; the chip handler calls it through ?. because the
        /// field is only assigned after ChipGroup returns.
        /// </summary>
        private readonly Action<int> _setFilter;
        private readonly Label _selectCount;

        /// <summary>
        /// Non-null means loose-file mode, even when the list is empty; null means folder mode.
        /// OpenFolder clears it, and ShowFiles sets it and clears _folder.
        /// </summary>
        private IReadOnlyList<string>? _looseFiles;
        /// <summary>
        /// Replaced on every Reload so a late scan result from an older folder is dropped.
        /// </summary>
        private CancellationTokenSource? _scanCts;
        /// <summary>
        /// Replaced on every ApplyView; RequestThumbs and PrefetchAsync both use the current token.
        /// </summary>
        private CancellationTokenSource? _thumbCts;
        /// <summary>
        /// Unfiltered scan result; filter and sort changes are rebuilt from it without rescanning.
        /// </summary>
        private List<PhotoFile> _all = new();
        /// <summary>
        /// Filtered, sorted wrappers bound to the grid, so an index here is a grid position for
        /// RequestThumbs.
        /// </summary>
        private List<PhotoItem> _items = new();
        private string _folder = "";
        /// <summary>
        /// Chip index, clamped to 0..4 in ApplyView before the cast to Formats.Kind.
        /// </summary>
        private int _filter = AppSettings.LibraryFilter;
        private bool _selectMode;
        /// <summary>
        /// Target tile width that UpdateSpan uses to pick the column count.
        /// </summary>
        private const double TileWidth = 176;

        public LibraryView(IHost host, ThumbCache thumbs)
        {
            _host = host;
            _thumbs = thumbs;
            BackgroundColor = Theme.Bg;

            _title = Ui.PageTitle(L.T("NAV_LIBRARY"));
            _folderLabel = Ui.Caption("");
            _folderLabel.LineBreakMode = LineBreakMode.MiddleTruncation;
            _folderLabel.MaxLines = 1;

            var titles = new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center };
            titles.Add(_title);
            titles.Add(_folderLabel);

            var openFolder = Ui.Primary("Lib_OpenFolder", L.T("OPEN_FOLDER"), Glyphs.FolderOpen, 40);
            openFolder.Clicked += async (_, _) => await PickFolderAsync();
            var openFiles = Ui.Secondary("Lib_OpenFiles", L.T("OPEN_FILES"), Glyphs.Photo, 40);
            // Nothing changes when the picker returns no files, so cancelling it keeps the current
            // view.
            openFiles.Clicked += async (_, _) =>
            {
                var files = await PlatformBridge.Current.PickPhotosAsync();
                if (files.Count > 0) ShowFiles(files);
            };
            _recentButton = Ui.Icon("Lib_Recent", Glyphs.Library, L.T("RECENT_FOLDERS"));
            _recentButton.Clicked += async (_, _) => await ChooseRecentAsync();
            var refresh = Ui.Icon("Lib_Refresh", Glyphs.Refresh, L.T("REFRESH"));
            refresh.Clicked += (_, _) => Reload();

            var buttons = new HorizontalStackLayout { Spacing = 8, VerticalOptions = LayoutOptions.Center };
            buttons.Add(openFolder); buttons.Add(openFiles); buttons.Add(_recentButton); buttons.Add(refresh);

            var header = new Grid { ColumnDefinitions = { new(GridLength.Star), new(GridLength.Auto) }, ColumnSpacing = 16 };
            header.Add(titles, 0, 0);
            header.Add(buttons, 1, 0);

            var (filterChips, setFilter) = Ui.ChipGroup("Lib_Filter",
                new[] { L.T("FILTER_ALL"), L.T("FILTER_HEIF"), L.T("FILTER_RAW"), L.T("FILTER_MODERN"), L.T("FILTER_CLASSIC") },
                _filter,
                i =>
                {
                    // The filter only narrows _all, so ApplyView is enough and no rescan is
                    // needed.
                    _filter = i;
                    AppSettings.LibraryFilter = i;
                    _setFilter?.Invoke(i);
                    ApplyView();
                },
                null);
            _setFilter = setFilter;
            // The stored sort index is clamped to 0..3, the four entries listed, so an
            // out-of-range saved value still selects a valid item.
            _sort = new Picker
            {
                AutomationId = "Lib_Sort",
                ItemsSource = new[] { L.T("SORT_NEWEST"), L.T("SORT_OLDEST"), L.T("SORT_NAME"), L.T("SORT_LARGEST") },
                SelectedIndex = Math.Clamp(AppSettings.LibrarySort, 0, 3),
                TextColor = Theme.Text,
                BackgroundColor = Theme.Surface2,
                WidthRequest = 170,
                VerticalOptions = LayoutOptions.Center
            };
            SemanticProperties.SetDescription(_sort, L.T("SORT"));
            // Sorting works on _all, so a change is persisted and re-applied without a rescan.
            _sort.SelectedIndexChanged += (_, _) => { AppSettings.LibrarySort = _sort.SelectedIndex; ApplyView(); };

            _subfolders = Ui.Chip("Lib_Subfolders", L.T("INCLUDE_SUBFOLDERS"), AppSettings.LibraryRecursive, 32);
            // Recursion changes what the scan returns, so this calls Reload rather than ApplyView.
            _subfolders.Clicked += (_, _) =>
            {
                AppSettings.LibraryRecursive = !AppSettings.LibraryRecursive;
                Ui.SetChip(_subfolders, AppSettings.LibraryRecursive);
                Reload();
            };
            _selectToggle = Ui.Secondary("Lib_Select", L.T("SELECT"), Glyphs.SelectAll, 34);
            _selectToggle.Clicked += (_, _) => SetSelectMode(!_selectMode);
            var rightControls = new HorizontalStackLayout { Spacing = 8, VerticalOptions = LayoutOptions.Start };
            rightControls.Add(_subfolders); rightControls.Add(_sort); rightControls.Add(_selectToggle);
            var toolbar = new Grid { ColumnDefinitions = { new(GridLength.Star), new(GridLength.Auto) }, ColumnSpacing = 12 };
            toolbar.Add(filterChips, 0, 0);
            toolbar.Add(rightControls, 1, 0);

            _selectCount = Ui.Text("", 14, Theme.Text, FontAttributes.Bold);
            _selectCount.VerticalTextAlignment = TextAlignment.Center;
            _convertSelected = Ui.Primary("Lib_ConvertSelected", L.T("CONVERT_SELECTED"), Glyphs.Convert, 36);
            _convertSelected.Clicked += (_, _) =>
            {
                // Paths are gathered before SetSelectMode(false), which clears IsSelected on every
                // item; in the other order the list would always be empty.
                var paths = _items.Where(i => i.IsSelected).Select(i => i.File.Path).ToList();
                if (paths.Count == 0) return;
                SetSelectMode(false);
                _host.AddToQueue(paths, navigate: true);
            };
            var selectAll = Ui.Subtle("Lib_SelectAll", L.T("SELECT_ALL"), null, 36);
            selectAll.Clicked += (_, _) =>
            {
                // Acts as a toggle: if every item is selected all are cleared, otherwise all are
                // selected. With no items All is true and the loop does nothing.
                var allOn = _items.All(i => i.IsSelected);
                foreach (var item in _items) item.IsSelected = !allOn;
                UpdateSelection();
            };
            var selectCancel = Ui.Subtle("Lib_SelectCancel", L.T("CANCEL"), null, 36);
            selectCancel.Clicked += (_, _) => SetSelectMode(false);
            var selectActions = new HorizontalStackLayout { Spacing = 6 };
            selectActions.Add(selectAll); selectActions.Add(selectCancel); selectActions.Add(_convertSelected);
            _selectBar = new Grid { ColumnDefinitions = { new(GridLength.Star), new(GridLength.Auto) }, Padding = new Thickness(14, 8), BackgroundColor = Theme.Surface2, IsVisible = false };
            _selectBar.Add(_selectCount, 0, 0);
            _selectBar.Add(selectActions, 1, 0);

            // The starting span of 4 is replaced by UpdateSpan once the view has a width.
            _layout = new GridItemsLayout(4, ItemsLayoutOrientation.Vertical) { HorizontalItemSpacing = 10, VerticalItemSpacing = 10 };
            _grid = new CollectionView
            {
                AutomationId = "Lib_Grid",
                ItemsLayout = _layout,
                SelectionMode = SelectionMode.None,
                ItemTemplate = new DataTemplate(MakeTile),
                BackgroundColor = Theme.Bg,
                Margin = new Thickness(0, 4, 0, 0)
            };
            // Passes only the visible index range; RequestThumbs widens it and skips items already
            // requested.
            _grid.Scrolled += (_, e) => RequestThumbs(e.FirstVisibleItemIndex, e.LastVisibleItemIndex);

            _emptyTitle = Ui.Text(L.T("LIB_EMPTY_TITLE"), 22, Theme.Text, FontAttributes.Bold);
            _emptyTitle.HorizontalTextAlignment = TextAlignment.Center;
            _emptyText = Ui.Text(L.T("LIB_EMPTY_TEXT"), 15, Theme.TextDim, FontAttributes.None);
            _emptyText.HorizontalTextAlignment = TextAlignment.Center;
            var emptyIcon = Ui.Glyph(Glyphs.Pictures, 54, Theme.TextFaint);
            var openBtn = Ui.Primary("Lib_EmptyOpen", L.T("OPEN_FOLDER"), Glyphs.FolderOpen, 44);
            openBtn.HorizontalOptions = LayoutOptions.Center;
            openBtn.Clicked += async (_, _) => await PickFolderAsync();
            var sampleBtn = Ui.Subtle("Lib_EmptySample", L.T("TRY_SAMPLES"), Glyphs.Pictures, 36);
            sampleBtn.HorizontalOptions = LayoutOptions.Center;
            // Sample folders are opened with remember false so they are not stored as the last or
            // recent folder; a null folder does nothing.
            sampleBtn.Clicked += (_, _) => { var folder = DemoData.PrepareFolder(); if (folder != null) OpenFolder(folder, remember: false); };
            var privacyLine = Ui.Caption(L.T("PRIVACY_LINE"));
            privacyLine.HorizontalTextAlignment = TextAlignment.Center;
            var emptyStack = new VerticalStackLayout
            {
                Spacing = 14,
                MaximumWidthRequest = 520,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Children = { emptyIcon, _emptyTitle, _emptyText, openBtn, sampleBtn, privacyLine }
            };
            _empty = new Grid { Children = { emptyStack }, IsVisible = false };

            _busy = new ActivityIndicator { IsRunning = false, IsVisible = false, WidthRequest = 36, HeightRequest = 36, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center };
            _busy.SetDynamicResource(ActivityIndicator.ColorProperty, "AccentColor");

            _status = Ui.Caption("");
            _status.AutomationId = "Lib_Status";

            // Grid, empty panel and spinner share one cell, and their visibility flags decide
            // which one shows.
            var mainArea = new Grid { Children = { _grid, _empty, _busy } };
            // Row 3 is the only star row, so the tile area takes all height the other rows leave.
            var rootStack = new Grid
            {
                RowDefinitions = { new(GridLength.Auto), new(GridLength.Auto), new(GridLength.Auto), new(GridLength.Star), new(GridLength.Auto) },
                RowSpacing = 12,
                Padding = new Thickness(26, 22, 26, 12)
            };
            rootStack.Add(header, 0, 0);
            rootStack.Add(toolbar, 0, 1);
            rootStack.Add(_selectBar, 0, 2);
            rootStack.Add(mainArea, 0, 3);
            rootStack.Add(_status, 0, 4);
            Content = rootStack;

            // Recomputes the column count whenever the view is resized.
            SizeChanged += (_, _) => UpdateSpan();
        }

        /// <summary>
        /// Called by the DataTemplate for each tile; every value comes through bindings to the
        /// PhotoItem in the tile's BindingContext.
        /// </summary>
        private View MakeTile()
        {
            var image = new Microsoft.Maui.Controls.Image { Aspect = Aspect.AspectFill, HeightRequest = 132, BackgroundColor = Theme.Surface2 };
            image.SetBinding(Microsoft.Maui.Controls.Image.SourceProperty, nameof(PhotoItem.Thumb));

            var badge = Ui.Badge("");
            ((Label)badge.Content).SetBinding(Label.TextProperty, nameof(PhotoItem.Badge));
            badge.Margin = new Thickness(8);

            var check = Ui.Glyph(Glyphs.Checkbox, 18, Theme.Text);
            check.HorizontalOptions = LayoutOptions.End;
            check.VerticalOptions = LayoutOptions.Start;
            check.Margin = new Thickness(8);
            check.Shadow = new Shadow { Brush = Brush.Black, Opacity = .8f, Radius = 4, Offset = new Point(0, 0) };
            check.SetBinding(Label.TextProperty, nameof(PhotoItem.CheckGlyph));
            check.SetBinding(IsVisibleProperty, nameof(PhotoItem.SelectMode));

            var thumbGrid = new Grid { Children = { image, badge, check }, HeightRequest = 132 };

            var name = new Label { FontSize = 12, TextColor = Theme.Text, LineBreakMode = LineBreakMode.MiddleTruncation, MaxLines = 1 };
            name.SetBinding(Label.TextProperty, nameof(PhotoItem.Name));
            var size = new Label { FontSize = 11, TextColor = Theme.TextFaint };
            size.SetBinding(Label.TextProperty, nameof(PhotoItem.SizeText));

            var meta = new VerticalStackLayout { Spacing = 0, Padding = new Thickness(8, 6, 8, 8), Children = { name, size } };
            var card = new VerticalStackLayout { Spacing = 0, Children = { thumbGrid, meta } };

            var border = new Border
            {
                Content = card,
                BackgroundColor = Theme.Surface,
                StrokeThickness = 1,
                Stroke = new SolidColorBrush(Theme.Stroke),
                StrokeShape = new RoundRectangle { CornerRadius = 10 }
            };
            // A selected tile gets an accent stroke of thickness 2; otherwise the stroke colour
            // and thickness 1.
            border.SetBinding(Border.StrokeProperty,
                new Binding(nameof(PhotoItem.IsSelected), converter: new FuncConverter(v => new SolidColorBrush(v is true ? Theme.Accent : Theme.Stroke))));
            border.SetBinding(Border.StrokeThicknessProperty,
                new Binding(nameof(PhotoItem.IsSelected), converter: new FuncConverter(v => v is true ? 2.0 : 1.0)));

            // Added after the border in the same grid cell, so it lies over the whole tile and
            // takes clicks and the context menu.
            var hit = new Button
            {
                BackgroundColor = Colors.Transparent, BorderWidth = 0, CornerRadius = 10, Text = "", Opacity = 0.01
            };
            // The file name serves as both the automation id and the accessible description.
            hit.SetBinding(AutomationIdProperty, nameof(PhotoItem.Name));
            hit.SetBinding(SemanticProperties.DescriptionProperty, nameof(PhotoItem.Name));
            hit.Clicked += (_, _) =>
            {
                // Reads the bound item at click time, so the handler follows whichever item the
                // tile currently shows.
                if (hit.BindingContext is PhotoItem item) OnTileTapped(item);
            };

            var root = new Grid { Children = { border, hit } };

            // Each menu entry checks the current BindingContext the same way the click handler
            // does.
            var menu = new MenuFlyout();
            var openItem = new MenuFlyoutItem { Text = L.T("OPEN") };
            openItem.Clicked += (_, _) => { if (hit.BindingContext is PhotoItem item) Open(item); };
            var convertItem = new MenuFlyoutItem { Text = L.T("CONVERT") };
            convertItem.Clicked += (_, _) => { if (hit.BindingContext is PhotoItem item) _host.AddToQueue(new[] { item.File.Path }, navigate: true); };
            var locateItem = new MenuFlyoutItem { Text = L.T("SHOW_IN_FOLDER") };
            locateItem.Clicked += (_, _) => { if (hit.BindingContext is PhotoItem item) PlatformBridge.Current.ShowInExplorer(item.File.Path); };
            menu.Add(openItem); menu.Add(convertItem); menu.Add(locateItem);
            FlyoutBase.SetContextFlyout(hit, menu);

            return root;
        }

        /// <summary>
        /// In select mode a tap toggles that tile's selection; otherwise it opens the viewer.
        /// </summary>
        private void OnTileTapped(PhotoItem p)
        {
            if (_selectMode) { p.IsSelected = !p.IsSelected; UpdateSelection(); return; }
            Open(p);
        }

        private void Open(PhotoItem p)
        {
            // The viewer gets the whole filtered, sorted list. If the file is not found, IndexOf
            // returns -1 and Math.Max turns it into 0, the first photo.
            var all = _items.Select(i => i.File).ToList();
            _host.OpenViewer(all, Math.Max(0, all.IndexOf(p.File)));
        }

        /// <summary>
        /// Leaving select mode clears every selection, and the toggle button is hidden while the
        /// selection bar is shown.
        /// </summary>
        private void SetSelectMode(bool on)
        {
            _selectMode = on;
            foreach (var item in _items) { item.SelectMode = on; if (!on) item.IsSelected = false; }
            _selectBar.IsVisible = on;
            _selectToggle.IsVisible = !on;
            UpdateSelection();
        }

        /// <summary>
        /// With nothing selected the count label shows a hint and the convert button is disabled.
        /// </summary>
        private void UpdateSelection()
        {
            var count = _items.Count(i => i.IsSelected);
            _selectCount.Text = count == 0 ? L.T("SELECT_HINT") : L.P("N_SELECTED", count);
            _convertSelected.IsEnabled = count > 0;
        }

        /// <summary>
        /// The 52 subtracted is the 26 left and 26 right padding of the root grid. Adding one
        /// spacing of 10 to the width accounts for the missing gap after the last column. Example:
        /// Width 800 gives 748, then (748 + 10) / 186 = 4.07, so 4 columns, since 4 × 176 + 3 × 10
        /// = 734 fits. Width 200 gives 148, then 158 / 186 is 0, clamped to 1.
        /// </summary>
        private void UpdateSpan()
        {
            var width = Width - 52;
            if (width <= 0) return; // not laid out yet: no wrong column count
            var span = Math.Max(1, (int)((width + 10) / (TileWidth + 10)));
            if (_layout.Span != span) _layout.Span = span;
        }

        // ---- folder / scanning ----

        public void LoadInitial()
        {
            // Screenshot mode: whatever folder was open last, the sample library always shows first
            if (ShotRig.Active)
            {
                // If the sample folder cannot be prepared this falls through to the last-used
                // folder.
                var demoFolder = DemoData.PrepareFolder();
                if (demoFolder != null) { OpenFolder(demoFolder, remember: false); return; }
            }
            var last = AppSettings.LibraryFolder;
            // Only a folder that still exists is restored, with remember false because it is
            // already the stored one.
            if (!string.IsNullOrEmpty(last) && Directory.Exists(last))
                OpenFolder(last, remember: false);
            else
                ShowEmpty();
        }

        private async Task PickFolderAsync()
        {
            var folder = await PlatformBridge.Current.PickFolderAsync();
            if (!string.IsNullOrEmpty(folder)) OpenFolder(folder, remember: true);
        }

        private async Task ChooseRecentAsync()
        {
            // Folders that no longer exist are left out; a toast appears when none remain.
            var recent = AppSettings.RecentFolders.Where(Directory.Exists).ToList();
            if (recent.Count == 0) { _host.Toast(L.T("NO_RECENT")); return; }
            // Window is null while the view is not attached, and then nothing is shown.
            var page = Window?.Page;
            if (page is null) return;
            var picked = await page.DisplayActionSheet(L.T("RECENT_FOLDERS"), L.T("CANCEL"), null, recent.ToArray());
            // The Contains check rejects the cancel text and any other answer that is not one of
            // the listed folders.
            if (!string.IsNullOrEmpty(picked) && recent.Contains(picked)) OpenFolder(picked, remember: true);
        }

        public void OpenFolder(string folder, bool remember)
        {
            _folder = folder;
            _looseFiles = null;
            // Screenshot mode never writes the chosen folder into settings.
            if (remember && !ShotRig.Active)
            {
                AppSettings.LibraryFolder = folder;
                AppSettings.RememberFolder(folder);
            }
            Reload();
        }

        public void ShowFiles(IReadOnlyList<string> files)
        {
            // Unsupported paths are dropped. An empty result stays non-null, so Reload scans
            // nothing and ApplyView shows the no-photos text instead of the start panel.
            _looseFiles = files.Where(Formats.IsSupported).ToList();
            _folder = "";
            Reload();
        }

        public string CurrentFolder => _folder;

        /// <summary>
        /// Cancels any scan in flight and clears the selection before deciding what to show.
        /// </summary>
        public void Reload()
        {
            _scanCts?.Cancel();
            _scanCts = new CancellationTokenSource();
            var ct = _scanCts.Token;
            SetSelectMode(false);

            // With neither loose files nor a folder there is nothing to scan, so the start panel
            // appears.
            if (_looseFiles == null && string.IsNullOrEmpty(_folder))
            {
                ShowEmpty();
                return;
            }

            _busy.IsRunning = _busy.IsVisible = true;
            _empty.IsVisible = false;
            _folderLabel.Text = _looseFiles != null ? L.P("N_FILES_OPENED", _looseFiles.Count) : _folder;

            // Copies the fields into locals so the background task uses this call's values even if
            // a newer OpenFolder or ShowFiles changes the fields.
            var folder = _folder;
            var loose = _looseFiles;
            var recursive = AppSettings.LibraryRecursive;

            Task.Run(() =>
            {
                // Loose files are checked one by one; missing files and files whose FileInfo
                // throws are skipped instead of failing the list.
                if (loose != null)
                {
                    var list = new List<PhotoFile>();
                    foreach (var path in loose)
                    {
                        try
                        {
                            var fi = new FileInfo(path);
                            if (fi.Exists) list.Add(new PhotoFile(path, fi.Name, fi.Length, fi.LastWriteTime));
                        }
                        catch { }
                    }
                    return list;
                }
                // The token lets a newer Reload stop an older scan.
                return FolderScanner.Scan(folder, recursive, ct);
            }, ct).ContinueWith(t =>
            {
                // Cancellation is checked again on the main thread, because a newer Reload can
                // start between this check and the posted callback.
                if (ct.IsCancellationRequested) return;
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    if (ct.IsCancellationRequested) return;
                    _busy.IsRunning = _busy.IsVisible = false;
                    // A faulted or cancelled task gives an empty list; Result is read only after a
                    // successful run.
                    _all = t.Status == TaskStatus.RanToCompletion ? t.Result : new List<PhotoFile>();
                    ApplyView();
                });
            }, TaskScheduler.Default);
        }

        /// <summary>
        /// Resets data, grid and texts to the start panel shown when no source is open.
        /// </summary>
        private void ShowEmpty()
        {
            _all = new List<PhotoFile>();
            _items = new List<PhotoItem>();
            _grid.ItemsSource = null;
            _busy.IsRunning = _busy.IsVisible = false;
            _empty.IsVisible = true;
            _emptyTitle.Text = L.T("LIB_EMPTY_TITLE");
            _emptyText.Text = L.T("LIB_EMPTY_TEXT");
            _folderLabel.Text = "";
            _status.Text = "";
        }

        private void ApplyView()
        {
            // Both indexes are clamped to their list sizes, five filters and four sort orders,
            // before the casts.
            var kind = (Formats.Kind)Math.Clamp(_filter, 0, 4);
            var filtered = FolderScanner.Sort(_all.Where(f => Formats.Matches(kind, f.Path)), (SortOrder)Math.Clamp(_sort.SelectedIndex, 0, 3));
            // Fresh PhotoItem objects are made on every call, so thumbnail state starts over, and
            // the current select mode is copied in.
            _items = filtered.Select(f => new PhotoItem(f) { SelectMode = _selectMode }).ToList();
            _grid.ItemsSource = _items;
            UpdateSpan();

            _empty.IsVisible = _items.Count == 0;
            // Tells "no photos at all" apart from "photos exist but the filter hides them".
            if (_items.Count == 0)
            {
                _emptyTitle.Text = _all.Count == 0 ? L.T("LIB_NO_PHOTOS_TITLE") : L.T("LIB_NO_MATCH_TITLE");
                _emptyText.Text = _all.Count == 0 ? L.T("LIB_NO_PHOTOS_TEXT") : L.T("LIB_NO_MATCH_TEXT");
            }

            // The scan-limit note appears only when _all reached FolderScanner.MaxFiles.
            var totalBytes = _items.Sum(i => i.File.Bytes);
            _status.Text = _items.Count == 0 ? "" :
                L.P("N_PHOTOS", _items.Count) + " · " + Fmt.Bytes(totalBytes) +
                (_all.Count >= FolderScanner.MaxFiles ? " · " + L.F("SCAN_LIMIT", FolderScanner.MaxFiles.ToString("N0", L.Culture)) : "");

            // Cancels thumbnail work for the item list just replaced.
            _thumbCts?.Cancel();
            _thumbCts = new CancellationTokenSource();
            // Asks for the first 60 items at once; with no items last is -1 and RequestThumbs
            // returns early.
            RequestThumbs(0, Math.Min(_items.Count - 1, 59));
            _ = PrefetchAsync(_items, _thumbCts.Token);
        }

        /// <summary>
        /// Widens the range to 12 items before and 24 after. Example: visible 30..45 becomes
        /// 18..69, capped at the last index. Math.Max(last, first) keeps last from falling below
        /// first, so 0..-1 becomes 0..24 when there are enough items.
        /// </summary>
        private void RequestThumbs(int first, int last)
        {
            if (_items.Count == 0 || _thumbCts == null) return;
            first = Math.Max(0, first - 12);
            last = Math.Min(_items.Count - 1, Math.Max(last, first) + 24);
            var ct = _thumbCts.Token;
            for (int i = first; i <= last; i++) _ = LoadThumbAsync(_items[i], ct);
        }

        /// <summary>
        /// Waits 1.5 s so the visible range loads first, then walks every item in order.
        /// Cancellation ends the loop through an exception that is caught here.
        /// </summary>
        private async Task PrefetchAsync(List<PhotoItem> items, CancellationToken ct)
        {
            try
            {
                await Task.Delay(1500, ct);
                foreach (var item in items) { ct.ThrowIfCancellationRequested(); await LoadThumbAsync(item, ct); }
            }
            catch { }
        }

        /// <summary>
        /// The ThumbRequested flag keeps RequestThumbs and the prefetch from loading the same item
        /// twice.
        /// </summary>
        private async Task LoadThumbAsync(PhotoItem item, CancellationToken ct)
        {
            if (item.ThumbRequested) return;
            item.ThumbRequested = true;
            var f = item.File;
            // Peek is tried first; GetAsync runs only when it returns null.
            var path = _thumbs.Peek(f.Path, f.Bytes, f.Modified) ?? await _thumbs.GetAsync(f.Path, f.Bytes, f.Modified, ct);
            // A null path leaves the flag set only if the token was cancelled; otherwise the flag
            // is cleared so a later request can try again.
            if (path == null) { item.ThumbRequested = ct.IsCancellationRequested; return; }
            // Thumb is bound to the tile image, so it is assigned on the main thread.
            MainThread.BeginInvokeOnMainThread(() => item.Thumb = ImageSource.FromFile(path));
        }

        /// <summary>
        /// Returns true when the key was handled; nothing is handled while a text box has focus.
        /// </summary>
        public bool HandleKey(HotkeyEventArgs e)
        {
            if (e.InTextBox) return false;
            if (e.Ctrl && e.Key == "O") { _ = PickFolderAsync(); return true; }
            if (e.Key == "F5") { Reload(); return true; }
            // Ctrl+A enters select mode if needed and selects every item, but only when there are
            // items.
            if (e.Ctrl && e.Key == "A" && _items.Count > 0)
            {
                if (!_selectMode) SetSelectMode(true);
                foreach (var i in _items) i.IsSelected = true;
                UpdateSelection();
                return true;
            }
            // Escape is handled only in select mode, so other views can still use it.
            if (e.Key == "Escape" && _selectMode) { SetSelectMode(false); return true; }
            return false;
        }
    }
}
