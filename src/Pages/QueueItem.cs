using System.ComponentModel;
using Photoport.Engine;
using Photoport.Services;

namespace Photoport.Pages;

/// <summary>One row in the file queue. Implements INotifyPropertyChanged so the list
/// updates as state moves waiting → working → done.</summary>
public sealed class QueueItem : INotifyPropertyChanged
{
    public QueueItem(string path, string root, long bytes, DateTime modified)
    {
        Path     = path;
        Root     = root;
        Bytes    = bytes;
        Modified = modified;
        Name     = System.IO.Path.GetFileName(path);
        // GetDirectoryName returns null for a root path, and the row shows an empty folder line
        // rather than a null.
        Folder   = System.IO.Path.GetDirectoryName(path) ?? "";
        // A new row starts with its file size as status, the same text SetWaiting restores.
        Status   = Fmt.Bytes(bytes);
    }

    public string Path     { get; }
    public string Root     { get; }
    public long   Bytes    { get; }
    public DateTime Modified { get; }
    public string Name     { get; }
    /// <summary>Parent directory, shown under the name so two files called cover.png in
    /// different folders are distinguishable without opening them.</summary>
    public string Folder   { get; }
    /// <summary>The format this file will use — the inbox should tell the user where
    /// every file will land before they press Start, not only afterwards.</summary>
    public string Badge    => Formats.Badge(Path);
    public string? Output  { get; private set; }

    public ItemState State
    {
        get => _state;
        // IsWorking and CanRemove are derived from _state, so every state change must also raise
        // them or the row keeps stale buttons and spinners.
        private set { _state = value; On(); On(nameof(IsWorking)); On(nameof(CanRemove)); }
    }
    private ItemState _state;

    public bool IsWorking => _state == ItemState.Working;
    /// <summary>
    /// CanRemove depends on this flag too, so a change here re-raises it.
    /// </summary>
    public bool BatchRunning { get => _running; set { _running = value; On(nameof(CanRemove)); } }
    private bool _running;
    /// <summary>
    /// A row can be removed only when no batch is running and it is not itself being converted.
    /// </summary>
    public bool CanRemove => !_running && _state != ItemState.Working;

    public string Status      { get => _status; private set { _status = value; On(); } }
    private string _status = "";

    public Microsoft.Maui.Graphics.Color StatusColor { get => _statusColor; private set { _statusColor = value; On(); } }
    private Microsoft.Maui.Graphics.Color _statusColor = Theme.TextDim;

    public Microsoft.Maui.Controls.ImageSource? Thumb { get => _thumb; set { _thumb = value; On(); } }
    private Microsoft.Maui.Controls.ImageSource? _thumb;
    internal bool ThumbRequested;   // so we decode each preview exactly once

    public void SetWorking() { State = ItemState.Working; Status = L.T("STATE_WORKING"); StatusColor = Theme.Accent; }
    public void SetWaiting() { State = ItemState.Waiting; Status = Fmt.Bytes(Bytes); StatusColor = Theme.TextDim; }

    public void SetResult(ConvertResult r)
    {
        Output = r.Output;
        // State is assigned before the switch; for any state not handled below, SetWaiting
        // overwrites it with Waiting.
        State  = r.State;
        switch (r.State)
        {
            case ItemState.Done:
                string line = Fmt.Bytes(r.OutBytes);
                // PDF output is not compared with its input size, since embedding the
                // image in a document is expected to make it bigger.
                bool bloat = r.InBytes > 0 && r.OutBytes > 0 && r.Output is not null
                          && !r.Output.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);
                if (bloat) line += " · " + Fmt.Change(r.InBytes, r.OutBytes);
                if (r.Downscaled)   line += " · " + L.T("STATE_SHRUNK");
                // The fall-back path taken for an impossible target is invisible without
                // this, and then a toast claiming "minimum gained" reads as a lie.
                if (r.TargetMissed) line += " · " + L.T("STATE_TARGET_MISSED");
                Status = "✓ " + line;
                StatusColor = r.TargetMissed ? Theme.Warning : Theme.Success;
                break;
            case ItemState.Skipped:
                Status = L.T("STATE_SKIPPED"); StatusColor = Theme.TextDim; break;
            case ItemState.Failed:
                // A failure with no error key still shows a message, using the read-error text.
                Status = L.T(r.ErrorKey ?? "ERR_READ"); StatusColor = Theme.Danger;
                break;
            default:
                SetWaiting();
                break;
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name, so a bare On() inside a setter raises
    /// that property.
    /// </summary>
    private void On([System.Runtime.CompilerServices.CallerMemberName] string? n = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
