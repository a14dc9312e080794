namespace Photoport.Services;

/// <summary>
/// The few things MAUI does not cover: the OS file pickers, Explorer, full screen, the global
/// hotkeys, drop targets and opening links.
/// </summary>
public interface IPlatformBridge
{
    /// <summary>A global hotkey fired.</summary>
    event EventHandler<HotkeyEventArgs> Hotkey;

    /// <summary>File paths were dropped on the window's drop target.</summary>
    event Action<IReadOnlyList<string>> Dropped;

    /// <summary>A drag entered (true) or left (false) the window.</summary>
    event Action<bool> DragHover;

    /// <summary>Wire the global hotkeys and a drag-and-drop target to this window.</summary>
    void Attach(Window window);

    /// <summary>
    /// Lets callers read the current state before toggling with SetFullScreen.
    /// </summary>
    bool IsFullScreen { get; }

    /// <summary>Enter or leave full screen.</summary>
    void SetFullScreen(bool on);

    /// <summary>Bring the window forward.</summary>
    void BringToFront();

    /// <summary>Folder picker: the returned path.</summary>
    Task<string> PickFolderAsync();

    /// <summary>Image picker: the returned paths.</summary>
    Task<IReadOnlyList<string>> PickPhotosAsync();

    /// <summary>Reveal the file in Explorer.</summary>
    void ShowInExplorer(string path);

    /// <summary>Open an address in the default browser.</summary>
    void OpenUri(string uri);

    /// <summary>Ask the user for a review.</summary>
    Task RequestReviewAsync();

    /// <summary>Zoom factor of a ScrollView.</summary>
    double GetZoom(ScrollView view);
    /// <summary>
    /// The factor uses the same scale that GetZoom returns, so a read value can be set back
    /// unchanged.
    /// </summary>
    void SetZoom(ScrollView view, double factor, bool animate);
}
