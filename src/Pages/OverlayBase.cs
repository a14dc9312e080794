/*
 * Provides the shared shell for modal overlays: a hidden view with a scrim background that hosts a
 * rounded, bordered card wrapping the subclass content in a ScrollView. The card's width and
 * maximum height are recomputed from the overlay's size on every size change and again just before
 * showing. Subclasses build their content, call Show to size the card and hand it to
 * Ui.ShowAnimated, and rely on Close to hide the view. FuncConverter adapts a lambda into a
 * one-way binding converter.
 */
using Photoport.Services;
using Image = Microsoft.Maui.Controls.Image;
using Switch = Microsoft.Maui.Controls.Switch;

namespace Photoport.Pages;

/// <summary>Value converter built from a plain C# lambda.</summary>
public sealed class FuncConverter(Func<object?, object?> f) : IValueConverter
{
    /// <summary>
    /// Only the value reaches the lambda; the target type, parameter and culture are ignored.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) => f(value);
    /// <summary>
    /// Conversion is one-way; two-way bindings that write back will throw.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>
/// Frosted backdrop + a centered card sized to the window.
/// </summary>
public abstract class OverlayBase : ContentView
{
    protected readonly Border Card;
    /// <summary>
    /// Upper bound for the card width, fixed by each subclass.
    /// </summary>
    readonly double _maxWidth;
    protected OverlayBase(View content, double maxWidth)
    {
        _maxWidth = maxWidth;
        IsVisible = false;
        BackgroundColor = Theme.Scrim;

        Card = new Border
        {
            Content = new ScrollView { Content = content },
            BackgroundColor = Theme.Surface,
            Stroke = new SolidColorBrush(Theme.Stroke),
            StrokeThickness = 1,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 18 },
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
        };

        // No tap handlers: an overlay is dismissed only through its own buttons.
        Content = new Grid { Children = { Card } };

        SizeChanged += (_, _) => SizeCard();
    }

    void SizeCard()
    {
        // Before the first layout the overlay's own size can be unset, so the parent's size is
        // used instead; with neither available the method returns without sizing.
        double w = Width > 0 ? Width : (Parent as VisualElement)?.Width ?? 0;
        double h = Height > 0 ? Height : (Parent as VisualElement)?.Height ?? 0;
        if (w <= 0 || h <= 0) return;
        // Narrow windows get tighter margins, e.g. w=400 gives pad 8 and, with maxWidth 560, a
        // width of max(260, min(560, 384)) = 384, while w=1000 gives 560.
        double pad = w < 520 ? 8 : 24;
        Card.WidthRequest = Math.Max(260, Math.Min(_maxWidth, w - pad * 2));
        // The height cap keeps the card inside the window with the same margins, e.g. h=300 and
        // pad 8 give 284, but never below 200.
        Card.MaximumHeightRequest = Math.Max(200, h - pad * 2);
    }

    protected void Show()
    {
        // Sizing here covers a window that was resized while the overlay was hidden, when no
        // SizeChanged may arrive before it appears.
        SizeCard();
        Ui.ShowAnimated(this, Card);
    }

    public virtual void Close()
    {
        IsVisible = false;
    }
}
