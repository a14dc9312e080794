/*
 * Wraps a photo file so a list can bind to it, showing its name, badge, size text and a thumbnail
 * that is set later, plus selection state that raises change notifications. ProRequest carries a
 * reason key with its arguments and an optional alternative action with its own key and arguments.
 */
using System;
using System.ComponentModel;
using System.IO;
using Microsoft.Maui.Graphics;
using Photoport.Engine;
using Photoport.Services;
using Photoport.Views;

namespace Photoport.Pages;

/// <summary>Hand-off from a page: a Pro upgrade request, or a navigation request.</summary>
public sealed class ProRequest
{
    public ProRequest(string reasonKey, params object[] args)
    {
        ReasonKey = reasonKey;
        Args = args;
    }
    public string ReasonKey { get; }
    public object[] Args { get; }
    public string? AlternativeKey { get; init; }
    public Action? Alternative { get; init; }
    public object[] AlternativeArgs { get; init; } = Array.Empty<object>();
}

public sealed class PhotoItem : INotifyPropertyChanged
{
    public PhotoItem(PhotoFile file) => File = file;
    public PhotoFile File { get; }
    public string Name => File.Name;
    public string Badge => File.Badge;
    public string SizeText => Fmt.Bytes(File.Bytes);

    private Microsoft.Maui.Controls.ImageSource? _thumb;
    /// <summary>
    /// Raises a notification on every set, even when the value is unchanged.
    /// </summary>
    public Microsoft.Maui.Controls.ImageSource? Thumb { get => _thumb; set { _thumb = value; On(); } }
    internal bool ThumbRequested;

    private bool _selected;
    public bool IsSelected
    {
        get => _selected;
        // Equal values return early with no event; a real change also notifies CheckGlyph, because
        // that glyph is derived from _selected.
        set { if (_selected == value) return; _selected = value; On(); On(nameof(CheckGlyph)); }
    }
    private bool _selectMode;
    public bool SelectMode
    {
        get => _selectMode;
        set { if (_selectMode == value) return; _selectMode = value; On(); }
    }
    public string CheckGlyph => _selected ? Glyphs.CheckboxOn : Glyphs.Checkbox;

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills n with the calling property's name, so On() inside the Thumb setter
    /// reports "Thumb".
    /// </summary>
    private void On([System.Runtime.CompilerServices.CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
