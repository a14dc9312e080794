namespace Photoport.Services;

/// <summary>A key press seen by the platform part. Key is the WinUI VirtualKey name ("Number1",
/// "Escape", "F5", "O", "Left", …).</summary>
public sealed class HotkeyEventArgs(string key, bool ctrl, bool shift, bool alt, bool inTextBox, bool repeat) : EventArgs
{
    public string Key { get; } = key;
    public bool Ctrl { get; } = ctrl;
    public bool Shift { get; } = shift;
    public bool Alt { get; } = alt;
    /// <summary>A text box had focus, so text keys belong to it.</summary>
    public bool InTextBox { get; } = inTextBox;
    /// <summary>The key is held down and this press is the OS auto-repeat.</summary>
    public bool Repeat { get; } = repeat;
    /// <summary>Set by a listener that used the key.</summary>
    public bool Handled { get; set; }
}
