/*
 * Builds one navigation rail entry: a rounded Border holding an icon and a label, covered by a
 * near-invisible Button that takes taps and carries the automation id, description and tooltip.
 * SetActive restyles colours and weight for the selected state, SetWide switches between
 * icon-plus-text and icon-only, and SetText keeps the label, description and tooltip in step.
 * Callers place View.
 */
using Microsoft.Maui.Graphics;
using Photoport.Pages;
using Photoport.Services;

namespace Photoport;

internal sealed class RailItem
{
    private readonly Grid _grid;
    private readonly Label _icon;
    private readonly Label _text;
    private readonly Border _view;
    private readonly Button _hit;
    private readonly Grid _host;
    private bool _active;
    public View View => _host;

    public RailItem(string id, string glyph, string text, Action onTap)
    {
        _icon = Ui.Glyph(glyph, 16, Theme.TextDim);
        _icon.WidthRequest = 22;
        _text = new Label { Text = text, FontSize = 14, TextColor = Theme.TextDim, VerticalTextAlignment = TextAlignment.Center, LineBreakMode = LineBreakMode.TailTruncation };
        _grid = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) }, ColumnSpacing = 12, Padding = new Thickness(12, 0), HeightRequest = 40 };
        _grid.Add(_icon, 0, 0); _grid.Add(_text, 1, 0);
        _view = new Border { Content = _grid, StrokeThickness = 0, StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 }, BackgroundColor = Colors.Transparent };
        _hit = new Button { AutomationId = id, BackgroundColor = Colors.Transparent, BorderWidth = 0, CornerRadius = 10, Text = "", Opacity = .01 };
        SemanticProperties.SetDescription(_hit, text); ToolTipProperties.SetText(_hit, text);
        _hit.Clicked += (_, _) => onTap();
        // The button is added after the visual, so it sits on top and receives the clicks.
        _host = new Grid(); _host.Add(_view); _host.Add(_hit);
    }

    public void SetActive(bool active)
    {
        _active = active;
        _view.BackgroundColor = active ? Theme.Surface3 : Colors.Transparent;
        _icon.TextColor = active ? Theme.Accent : Theme.TextDim;
        _text.TextColor = active ? Theme.Text : Theme.TextDim;
        _text.FontAttributes = active ? FontAttributes.Bold : FontAttributes.None;
    }

    public void SetWide(bool wide)
    {
        _text.IsVisible = wide;
        _grid.Padding = wide ? new Thickness(12, 0) : new Thickness(0);
        _icon.HorizontalOptions = wide ? LayoutOptions.Start : LayoutOptions.Center;
        // When narrow, the icon spans both columns and centres, so with the text hidden and
        // padding removed it sits mid-row.
        Grid.SetColumnSpan(_icon, wide ? 1 : 2);
    }

    public void SetText(string text)
    {
        _text.Text = text;
        SemanticProperties.SetDescription(_hit, text);
        ToolTipProperties.SetText(_hit, text);
    }
}
