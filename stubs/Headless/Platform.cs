// Stand-in for the Windows platform, which can't run here. It plays the platform's part for the
// program's own start: one UI thread with a MAUI dispatcher, plain handlers that hold a MauiContext
// (no native views are drawn), MAUI Essentials' MainThread and FileSystem pointed at that thread and
// at folders of this machine, and an IPlatformBridge that asks on the console instead of showing
// Windows pickers and prints what Explorer, the browser, full screen and the review dialog would do.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;
using Photoport.Services;

namespace Photoport.Headless;

/// <summary>The UI thread: runs posted work one item at a time, in order.</summary>
public sealed class UiThread : IDispatcher, IDispatcherProvider
{
    readonly BlockingCollection<Action> _queue = new();
    readonly Thread _thread;
    int _busy;          // work items posted or running
    int _delayed;       // delayed work due within the idle horizon, and running timers

    public UiThread()
    {
        _thread = new Thread(Loop) { IsBackground = true, Name = "UI" };
        _thread.Start();
    }

    void Loop()
    {
        foreach (var work in _queue.GetConsumingEnumerable())
        {
            try { work(); }
            catch (Exception e) { Console.Error.WriteLine("[ui] " + e); }
            finally { Interlocked.Decrement(ref _busy); }
        }
    }

    public bool IsDispatchRequired => Thread.CurrentThread != _thread;
    public IDispatcher GetForCurrentThread() => this;

    public bool Dispatch(Action action)
    {
        Interlocked.Increment(ref _busy);
        _queue.Add(action);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        // Delayed work soon due counts as pending, so a command waits for it (the launch's
        // licence read, the screenshot page).
        bool soon = delay <= IdleHorizon;
        if (soon) Interlocked.Increment(ref _delayed);
        var timer = new System.Threading.Timer(_ => Dispatch(() =>
        {
            if (soon) Interlocked.Decrement(ref _delayed);
            action();
        }));
        timer.Change(delay, Timeout.InfiniteTimeSpan);
        return true;
    }

    public IDispatcherTimer CreateTimer() => new UiTimer(this);

    static readonly TimeSpan IdleHorizon = TimeSpan.FromSeconds(1.5);

    /// <summary>Runs the action on the UI thread and waits for it.</summary>
    public T Invoke<T>(Func<T> f)
    {
        if (!IsDispatchRequired) return f();
        var done = new TaskCompletionSource<T>();
        Dispatch(() => { try { done.SetResult(f()); } catch (Exception e) { done.SetException(e); } });
        return done.Task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Waits until the UI thread and the work it started are idle: nothing posted, no delayed work
    /// soon due, and the thread pool quiet (no queued items, none completed and little CPU used
    /// over a short window).
    /// </summary>
    public void WaitIdle(TimeSpan max)
    {
        var proc = Process.GetCurrentProcess();
        var sw = Stopwatch.StartNew();
        int quiet = 0;
        while (sw.Elapsed < max)
        {
            long completed = ThreadPool.CompletedWorkItemCount;
            proc.Refresh();
            var cpu = proc.TotalProcessorTime;
            Thread.Sleep(60);
            proc.Refresh();
            bool idle = Volatile.Read(ref _busy) == 0 && Volatile.Read(ref _delayed) == 0
                && ThreadPool.PendingWorkItemCount == 0
                && ThreadPool.CompletedWorkItemCount - completed <= 1
                && (proc.TotalProcessorTime - cpu).TotalMilliseconds < 15;
            quiet = idle ? quiet + 1 : 0;
            if (quiet >= 4) return;
        }
    }

    sealed class UiTimer(UiThread ui) : IDispatcherTimer
    {
        System.Threading.Timer? _timer;
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer is not null;
        public event EventHandler? Tick;

        public void Start()
        {
            if (_timer is not null) return;
            Interlocked.Increment(ref ui._delayed);
            _timer = new System.Threading.Timer(_ => ui.Dispatch(() =>
            {
                if (_timer is null) return;
                if (!IsRepeating) Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            if (_timer is null) return;
            _timer.Dispose();
            _timer = null;
            Interlocked.Decrement(ref ui._delayed);
        }
    }
}

/// <summary>A handler with no native view: it only holds the MauiContext, which MAUI needs before
/// a Shell creates its page, Loaded fires, animations run and alerts reach the window.</summary>
public sealed class PlainHandler(IMauiContext context) : IViewHandler
{
    public IMauiContext? MauiContext { get; private set; } = context;
    public object? PlatformView => null;
    public IElement? VirtualView { get; private set; }
    IView? IViewHandler.VirtualView => VirtualView as IView;
    public bool HasContainer { get; set; }
    public object? ContainerView => null;
    public void SetMauiContext(IMauiContext mauiContext) => MauiContext = mauiContext;
    public void SetVirtualView(IElement view) => VirtualView = view;
    public void UpdateValue(string property) { }
    public void Invoke(string command, object? args = null) { }
    public void DisconnectHandler() => VirtualView = null;
    public Size GetDesiredSize(double widthConstraint, double heightConstraint) => Size.Zero;
    public void PlatformArrange(Rect frame) { }
}

/// <summary>The app's services, plus the keyed delegate MAUI asks for to show an action sheet:
/// here the sheet is answered on the console.</summary>
sealed class HeadlessServices(IServiceProvider inner, ConsoleBridge bridge) : IKeyedServiceProvider
{
    const string ActionSheetKey = "Microsoft.Maui.Controls.DisplayActionSheet";

    public object? GetService(Type serviceType) => inner.GetService(serviceType);

    public object? GetKeyedService(Type serviceType, object? serviceKey)
    {
        if (ActionSheetKey.Equals(serviceKey))
            return new Func<Page, ActionSheetArguments, Task<string?>>((_, a) => Task.FromResult(bridge.Choose(a.Title, a.Buttons.ToList(), a.Cancel)));
        return (inner as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey);
    }

    public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
        GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No keyed service {serviceType} {serviceKey}");
}

/// <summary>MAUI Essentials' FileSystem on folders of this machine.</summary>
sealed class HeadlessFileSystem(string root) : IFileSystem
{
    public string CacheDirectory { get; } = Path.Combine(root, "cache");
    public string AppDataDirectory { get; } = Path.Combine(root, "data");
    public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));
    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
}

/// <summary>
/// The platform bridge without Windows: pickers and action sheets are answered through
/// <see cref="Ask"/> (the console's next line; an empty line cancels), and Explorer, links, full
/// screen and the review request are printed.
/// </summary>
public sealed class ConsoleBridge : IPlatformBridge
{
    readonly Dictionary<ScrollView, double> _zoom = new();

    /// <summary>Shows a prompt and returns the answer (null or empty cancels).</summary>
    public Func<string, string?> Ask { get; set; } = prompt => { Console.Write(prompt); return Console.ReadLine(); };
    /// <summary>Where the bridge prints what the platform would do.</summary>
    public Action<string> Say { get; set; } = Console.WriteLine;

    public event EventHandler<HotkeyEventArgs>? Hotkey;
    public event Action<IReadOnlyList<string>>? Dropped;
    public event Action<bool>? DragHover;

    public bool IsFullScreen { get; private set; }

    public void Attach(Window window) { }

    public void SetFullScreen(bool on)
    {
        IsFullScreen = on;
        Say(on ? "[window] full screen" : "[window] windowed");
    }

    public void BringToFront() => Say("[window] brought to front");

    public Task<string> PickFolderAsync()
    {
        var answer = Ask("Folder path (empty cancels): ")?.Trim();
        return Task.FromResult(string.IsNullOrEmpty(answer) ? null! : Path.GetFullPath(answer));
    }

    public Task<IReadOnlyList<string>> PickPhotosAsync()
    {
        var answer = Ask("Photo paths, separated by '|' (empty cancels): ") ?? "";
        IReadOnlyList<string> files = answer.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(Path.GetFullPath).ToList();
        return Task.FromResult(files);
    }

    /// <summary>An action sheet: the buttons numbered, answered with a number (empty cancels).</summary>
    public string? Choose(string? title, IReadOnlyList<string> buttons, string? cancel)
    {
        var lines = string.Join("", buttons.Select((b, i) => $"  {i + 1}. {b}{Environment.NewLine}"));
        var answer = Ask($"{title}{Environment.NewLine}{lines}Choose 1-{buttons.Count} (empty: {cancel}): ")?.Trim();
        return int.TryParse(answer, out var n) && n >= 1 && n <= buttons.Count ? buttons[n - 1] : cancel;
    }

    public void ShowInExplorer(string path) => Say("[explorer] " + path);
    public void OpenUri(string uri) => Say("[browser] " + uri);

    public Task RequestReviewAsync()
    {
        Say("[store] review requested");
        return Task.CompletedTask;
    }

    public double GetZoom(ScrollView view) => _zoom.TryGetValue(view, out var f) ? f : 1;
    public void SetZoom(ScrollView view, double factor, bool animate) => _zoom[view] = Math.Clamp(factor, 0.1, 32);

    public void RaiseKey(HotkeyEventArgs e) => Hotkey?.Invoke(this, e);

    public void Drop(IReadOnlyList<string> paths)
    {
        DragHover?.Invoke(true);
        Dropped?.Invoke(paths);
    }
}

/// <summary>
/// Starts the program as its Windows head would: the platform stand-ins first, then
/// MauiProgram.CreateMauiApp(), the App it registers, the window (App.CreateWindow) and the Shell's
/// MainPage.
/// </summary>
public sealed class HeadlessHost
{
    public UiThread Ui { get; } = new();
    public ConsoleBridge Bridge { get; } = new();
    public StoreStandIn Store { get; } = new();
    public Window Window { get; private set; } = null!;
    IMauiContext _context = null!;

    /// <summary>Default data folder: the user's local application data.</summary>
    public static string DefaultRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Photoport");

    public static HeadlessHost Start(string dataRoot, IReadOnlyList<string>? launchFiles = null, Func<string, string?>? ask = null)
    {
        var host = new HeadlessHost();
        if (ask is not null) host.Bridge.Ask = ask;
        host.Boot(dataRoot, launchFiles ?? []);
        return host;
    }

    void Boot(string dataRoot, IReadOnlyList<string> launchFiles)
    {
        DispatcherProvider.SetCurrent(Ui);
        // Both seams are internal on plain net10.0, where Essentials has no platform of its own.
        typeof(MainThread).GetMethod("SetCustomImplementation", BindingFlags.Static | BindingFlags.NonPublic)!
            .Invoke(null, [(Func<bool>)(() => !Ui.IsDispatchRequired), (Action<Action>)(a => Ui.Dispatch(a))]);
        typeof(FileSystem).GetMethod("SetCurrent", BindingFlags.Static | BindingFlags.NonPublic)!
            .Invoke(null, [new HeadlessFileSystem(dataRoot)]);

        PlatformBridge.Current = Bridge;
        ProManager.Store = Store;
        ProManager.LicenseServer = new LicenseServerStandIn();
        if (launchFiles.Count > 0) PlatformBridge.HandOver(launchFiles.Select(Path.GetFullPath).ToList());

        Ui.Invoke(() =>
        {
            var mauiApp = MauiProgram.CreateMauiApp();
            _context = new MauiContext(new HeadlessServices(mauiApp.Services, Bridge));
            var app = (IApplication)mauiApp.Services.GetRequiredService<IApplication>();
            Window = (Window)app.CreateWindow(new ActivationState(_context));
            Window.Handler = new PlainHandler(_context);
            // The language switch replaces the window's page: the new shell gets a handler too.
            Window.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(Window.Page)) AttachPage(); };
            AttachPage();
            return 0;
        });
        Resize(1280, 840);
        Ui.WaitIdle(TimeSpan.FromSeconds(30));
    }

    void AttachPage()
    {
        if (Window.Page is not Shell shell) return;
        shell.Handler = new PlainHandler(_context);
        var content = shell.Items[0].Items[0].Items[0];
        var page = (Page)((IShellContentController)content).GetOrCreateContent();
        page.Handler = new PlainHandler(_context);
        if (Window.Width > 0) ((IView)page).Arrange(new Rect(0, 0, Window.Width, Window.Height));
    }

    /// <summary>The page the window shows (the Shell's MainPage).</summary>
    public Page Page => (Window.Page as Shell)?.CurrentPage ?? Window.Page!;

    public void Resize(double width, double height) => Ui.Invoke(() =>
    {
        Window.Width = width;
        Window.Height = height;
        ((IView)Page).Arrange(new Rect(0, 0, width, height));
        return 0;
    });
}
