/*
 * Bridges a MAUI window to WinUI: once the native window exists, it hooks key and drag-drop events
 * on the window's root content and re-raises them as Hotkey, Dropped and DragHover. Attach
 * captures the native Window and its AppWindow, and the full-screen, front, picker and handle
 * members fall back to doing nothing, null or empty until then. A set of held keys, cleared on
 * each activation and each rehook, lets key-down tell OS auto-repeat from a fresh press. Zoom
 * members read and drive the native ScrollViewer that ConfigureHandlers sets up for
 * ZoomScrollView, and nearly every member swallows exceptions.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Handlers;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Photoport.Pages;
using Photoport.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Media;
using System.Runtime.InteropServices;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using WinRT.Interop;

namespace Photoport.WinUI;

    /// <summary>
    /// Windows implementation: full-screen presenter, native zoom ScrollViewer,
    /// windows-only keyboard ledger.
    /// </summary>
    public sealed class WindowsPlatformBridge : IPlatformBridge
    {
        /// <summary>
        /// Native window found by Sync; replaced only when the MAUI handler yields a different one.
        /// </summary>
        private Microsoft.UI.Xaml.Window? _win;
        private AppWindow? _app;
        /// <summary>
        /// Content element that currently carries the handlers, kept so a new content can detach
        /// them from the old one.
        /// </summary>
        private UIElement? _hooked;
        /// <summary>
        /// Last presenter state that was set, or the state read back after a failed switch.
        /// </summary>
        private bool _full;

        /// <summary>
        /// Reads key state as of the message being processed; Down tests the high bit 0x8000, which
        /// is set while the key is pressed.
        /// </summary>
        [DllImport("user32.dll")] private static extern short GetKeyState(int vk);
        private const int VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12;

        public bool IsFullScreen => _full;
        public event EventHandler<HotkeyEventArgs>? Hotkey;
        public event Action<IReadOnlyList<string>>? Dropped;
        public event Action<bool>? DragHover;

        // platform ScrollView config (runs at XAML load, platform view exists)
        public static void ConfigureHandlers()
        {
            // The mapping is appended to the shared ScrollView mapper, so it runs for every
            // ScrollView but changes only ZoomScrollView instances; SetZoom clamps to the 0.1 to
            // 32 range set here.
            ScrollViewHandler.Mapper.AppendToMapping("PhotoportZoom", (h, v) =>
            {
                if (v is ZoomScrollView && h.PlatformView is ScrollViewer sv)
                {
                    sv.ZoomMode = ZoomMode.Enabled;
                    sv.MinZoomFactor = 0.1f; sv.MaxZoomFactor = 32f;
                    sv.HorizontalScrollMode = ScrollMode.Auto;
                    sv.VerticalScrollMode = ScrollMode.Auto;
                    sv.HorizontalScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Auto;
                    sv.VerticalScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Auto;
                    sv.HorizontalContentAlignment = HorizontalAlignment.Center;
                    sv.VerticalContentAlignment = VerticalAlignment.Center;
                    sv.IsZoomInertiaEnabled = true;
                }
            });
        }

        /// <summary>
        /// Sync can run any number of times: it hooks on HandlerChanged, Created, Activated and
        /// once right away, because the platform view may not exist yet at any one of them.
        /// </summary>
        public void Attach(Microsoft.Maui.Controls.Window window)
        {
            // hook as soon as the native window exists (before the first
            // Activated), so the very first key of a session is already seen
            void Sync()
            {
                try
                {
                    var w = window.Handler?.PlatformView as Microsoft.UI.Xaml.Window;
                    if (w == null) return;
                    // The native Activated handler is added only when the window changes, so each
                    // window gets one; clearing the ledger there drops keys whose key-up arrived
                    // while the window lacked focus.
                    if (w != _win) { _win = w; _app = w.AppWindow; w.Activated += delegate { _down.Clear(); HookContent(); }; }
                    HookContent();
                }
                catch { }
            }
            window.HandlerChanged += (_, _) => Sync();
            window.Created += (_, _) => Sync();
            window.Activated += (_, _) => Sync();
            Sync();
        }
        // ── windows-only keyboard ledger ───────────────────────────────────
        private readonly HashSet<VirtualKey> _down = new();
        private void HookContent()
        {
            try
            {
                // Returning on the same content keeps repeated Sync calls from subscribing the
                // handlers twice.
                var c = _win?.Content; if (c == null || ReferenceEquals(c, _hooked)) return;
                if (_hooked != null) { _hooked.PreviewKeyDown -= OnPreviewKeyDown; _hooked.PreviewKeyUp -= OnPreviewKeyUp; _hooked.DragOver -= OnDragOver; _hooked.DragLeave -= OnDragLeave; _hooked.Drop -= OnDrop; }
                c.PreviewKeyDown += OnPreviewKeyDown;
                c.PreviewKeyUp += OnPreviewKeyUp;
                // Without AllowDrop the content raises no DragOver or Drop.
                c.AllowDrop = true;
                c.DragOver += OnDragOver;
                c.DragLeave += OnDragLeave;
                c.Drop += OnDrop;
                _hooked = c;
                // Keys recorded against the old content may never see a key-up here, so the ledger
                // starts empty.
                _down.Clear();
            }
            catch { }
        }
        private static bool Down(int vk) => (GetKeyState(vk) & 0x8000) != 0;

        private void OnPreviewKeyDown(object sender, KeyRoutedEventArgs e)
        {
            try
            {
                bool typing = false;
                var root = _win?.Content?.XamlRoot;
                if (root != null)
                {
                    var f = FocusManager.GetFocusedElement(root);
                    // Passed on so subscribers can tell that focus sits in a text-entry control.
                    typing = f is TextBox || f is PasswordBox || f is AutoSuggestBox || f is RichEditBox || f is NumberBox;
                }
                // Add returns false when the key is already held: holding A gives rep false on the
                // first KeyDown and rep true on each repeat until KeyUp removes A.
                bool rep = !_down.Add(e.Key); // ledger: OS auto-repeat
                var args = new HotkeyEventArgs(e.Key.ToString(), Down(VK_CONTROL), Down(VK_SHIFT),
                    Down(VK_MENU), typing, rep);
                Hotkey?.Invoke(this, args);
                // A subscriber that sets Handled stops further routing of the native key event.
                if (args.Handled) e.Handled = true;
            }
            catch { }
        }
        private void OnPreviewKeyUp(object sender, KeyRoutedEventArgs e)
        {
            try { _down.Remove(e.Key); } catch { }
        }

        private void OnDragOver(object sender, Microsoft.UI.Xaml.DragEventArgs e)
        {
            try
            {
                // Drags that carry no storage items are left with no accepted operation, so they
                // cannot drop here.
                if (!e.DataView.Contains(StandardDataFormats.StorageItems)) return;
                e.AcceptedOperation = DataPackageOperation.Copy;
                e.DragUIOverride.Caption = L.T("DROP_CAPTION");
                e.DragUIOverride.IsGlyphVisible = true;
                // Raised on every DragOver event, not once per drag.
                DragHover?.Invoke(true);
            }
            catch { }
        }
        private void OnDragLeave(object sender, Microsoft.UI.Xaml.DragEventArgs e) => DragHover?.Invoke(false);
        private async void OnDrop(object sender, Microsoft.UI.Xaml.DragEventArgs e)
        {
            // Hover ends first, so it is cleared even when the drop yields no paths or throws.
            DragHover?.Invoke(false);
            try
            {
                if (!e.DataView.Contains(StandardDataFormats.StorageItems)) return;
                var items = await e.DataView.GetStorageItemsAsync();
                // Items with no file-system path are dropped, and Dropped is raised only when at
                // least one path remains.
                var paths = items.Select(i => i.Path).Where(p => !string.IsNullOrEmpty(p)).ToList();
                if (paths.Count > 0) Dropped?.Invoke(paths);
            }
            catch { }
        }

        public void SetFullScreen(bool on)
        {
            if (_app == null) return;
            try
            {
                _app.SetPresenter(on
                    ? AppWindowPresenterKind.FullScreen
                    : AppWindowPresenterKind.Overlapped);
                _full = on;
            }
            catch { _full = _app.Presenter?.Kind == AppWindowPresenterKind.FullScreen; }
        }

        public void BringToFront()
        {
            try
            {
                // A minimized overlapped window is restored before Activate brings it forward.
                if (_app?.Presenter is OverlappedPresenter op && op.State == OverlappedPresenterState.Minimized)
                    op.Restore();
                _win?.Activate();
            }
            catch { }
        }

        /// <summary>
        /// Zero until Attach has found a native window.
        /// </summary>
        private nint Hwnd => _win == null ? 0 : WindowNative.GetWindowHandle(_win);

        public async Task<string?> PickFolderAsync()
        {
            try
            {
                var p = new FolderPicker { SuggestedStartLocation = PickerLocationId.PicturesLibrary };
                p.FileTypeFilter.Add("*");
                // A desktop picker must be tied to a window handle before it is shown.
                InitializeWithWindow.Initialize(p, Hwnd);
                var f = await p.PickSingleFolderAsync();
                // Null on cancel or on any error.
                return f?.Path;
            }
            catch { return null; }
        }

        public async Task<IReadOnlyList<string>> PickPhotosAsync()
        {
            try
            {
                var p = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.PicturesLibrary, ViewMode = PickerViewMode.Thumbnail };
                // Only extensions listed by Engine.Formats are offered.
                foreach (var ext in Engine.Formats.AllExtensions) p.FileTypeFilter.Add(ext);
                InitializeWithWindow.Initialize(p, Hwnd);
                var files = await p.PickMultipleFilesAsync();
                // Empty list on cancel, on any error, or when no picked file has a path.
                return files?.Select(f => f.Path).Where(p => !string.IsNullOrEmpty(p)).ToList()
                       ?? new List<string>();
            }
            catch { return Array.Empty<string>(); }
        }

        public void ShowInExplorer(string path)
        {
            try
            {
                // A file opens Explorer with it selected, a folder opens the folder itself, and a
                // path that is neither does nothing; the path is quoted so spaces survive.
                if (File.Exists(path))
                    Process.Start(new ProcessStartInfo("explorer.exe",
                        "/select,\"" + path + "\"") { UseShellExecute = true });
                else if (Directory.Exists(path))
                    Process.Start(new ProcessStartInfo("explorer.exe",
                        "\"" + path + "\"") { UseShellExecute = true });
            }
            catch { }
        }

        public async void OpenUri(string uri)
        {
            // async void, so an invalid URI or launch failure is swallowed here and never reaches
            // the caller.
            try { await Windows.System.Launcher.LaunchUriAsync(new Uri(uri)); } catch { }
        }

        public async Task RequestReviewAsync()
        {
            try
            {
                if (Services.AppSettings.ReviewAsked) return;
            }
            catch { }
            await Task.CompletedTask;
        }

        public double GetZoom(Microsoft.Maui.Controls.ScrollView view)
        {
            // 1 when the view has no native ScrollViewer yet.
            try { return view.Handler?.PlatformView is ScrollViewer sv ? sv.ZoomFactor : 1; }
            catch { return 1; }
        }

        // keep the view center stable across a native zoom change
        public void SetZoom(Microsoft.Maui.Controls.ScrollView view, double factor, bool animate)
        {
            try
            {
                if (view.Handler?.PlatformView is not ScrollViewer sv) return;
                float f = (float)Math.Clamp(factor, sv.MinZoomFactor, sv.MaxZoomFactor);
                // Viewport center in unzoomed content units: offset 100, viewport 400, zoom 2
                // gives (100+200)/2 = 150; the 1e-4 floor avoids dividing by zero.
                double cx = (sv.HorizontalOffset + sv.ViewportWidth / 2) / Math.Max(1e-4, sv.ZoomFactor);
                double cy = (sv.VerticalOffset + sv.ViewportHeight / 2) / Math.Max(1e-4, sv.ZoomFactor);
                // New offset puts that point back at the center: for f=4, 150*4-200 = 400, and
                // (400+200)/4 = 150; the floor of 0 keeps offsets valid when zooming out near an
                // edge.
                double nh = Math.Max(0, cx * f - sv.ViewportWidth / 2);
                double nv = Math.Max(0, cy * f - sv.ViewportHeight / 2);
                // The last argument disables animation, hence the negation.
                sv.ChangeView(nh, nv, f, !animate);
            }
            catch { }
        }
    }
