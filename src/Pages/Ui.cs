/*
 * Builds the app's MAUI controls in code through static factory methods that return Labels,
 * Buttons, Borders, rows and chip groups styled from Theme. Colours read from Theme are copied
 * when a control is created, while accent fills are bound to the "AccentColor" resource key so
 * they follow later changes to that resource. The three text buttons share sizing through Base.
 * Chip groups keep their own list of buttons and restyle them through SetChip. ReadInt turns an
 * Entry's text back into a bounded number, and ShowAnimated runs a modal's entrance animation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Photoport.Services;
using Shapes = Microsoft.Maui.Controls.Shapes;

namespace Photoport.Pages;

/// <summary>
/// Shared MAUI widget factory for Photoport. Icons are Segoe MDL2 Assets glyphs
/// drawn through the icon font, and AutomationId is assigned on every
/// interactive widget.
/// </summary>
public static class Ui
{
    // MDL2 glyphs, rendered by the platform icon font (FontFamily + Text).
    public const string IconFont = "Segoe MDL2 Assets";

    // ---- text ----

    public static Label Text(string text, double size = 14, Color color = null,
        FontAttributes attrs = FontAttributes.None) => new Label
    {
        Text = text, FontSize = size, TextColor = color ?? Theme.Text,
        FontAttributes = attrs, LineBreakMode = LineBreakMode.WordWrap
    };

    /// <summary>
    /// Presets over Text that fix only size, colour and weight: 26 bold, 16 bold, and 13 in the
    /// dimmed colour.
    /// </summary>
    public static Label PageTitle(string text) => Text(text, 26, Theme.Text, FontAttributes.Bold);
    public static Label SectionTitle(string text) => Text(text, 16, Theme.Text, FontAttributes.Bold);
    public static Label Caption(string text) => Text(text, 13, Theme.TextDim);

    /// <summary>
    /// Centring on both axes keeps the glyph in the middle of whatever bounds the label is given.
    /// </summary>
    public static Label Glyph(string glyph, double size, Color color = null) => new Label
    {
        Text = glyph, FontFamily = IconFont, FontSize = size, TextColor = color ?? Theme.Text,
        HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Center
    };

    /// <summary>Monochrome icon-font image source (theme-tinted).</summary>
    public static FontImageSource Image(string glyph, Color color, double size = 15) =>
        new FontImageSource { Glyph = glyph, FontFamily = IconFont, Color = color, Size = size };

    // ---- buttons ----

    static Button Base(string id, string text, double height)
    {
        // The corner radius follows the height: 40 / 3.2 = 12.5, which Math.Round rounds to the
        // even value 12, and 36 / 3.2 = 11.25 gives 11. Setting MinimumWidthRequest to the height
        // keeps a button with very short text from being narrower than it is tall.
        return new Button
        {
            AutomationId = id, Text = text, FontSize = 14,
            HeightRequest = height, MinimumWidthRequest = height,
            CornerRadius = (int)Math.Round(height / 3.2), Padding = new Thickness(16, 0),
            BorderWidth = 0
        };
    }

    public static Button Primary(string id, string text, string glyph = null, double height = 40)
    {
        var b = Base(id, text, height);
        // The background is bound to the resource key rather than assigned, so the button repaints
        // if the AccentColor resource is replaced later. Secondary and Subtle assign a fixed
        // colour once instead.
        b.SetDynamicResource(VisualElement.BackgroundColorProperty, "AccentColor");
        b.TextColor = Theme.OnAccent;
        b.FontAttributes = FontAttributes.Bold;
        // The glyph is tinted with the same colour as the text and placed to its left with 8 units
        // of spacing.
        if (glyph != null) { b.ImageSource = Image(glyph, Theme.OnAccent); b.ContentLayout = new Button.ButtonContentLayout(Button.ButtonContentLayout.ImagePosition.Left, 8); }
        return b;
    }

    public static Button Secondary(string id, string text, string glyph = null, double height = 40)
    {
        var b = Base(id, text, height);
        b.BackgroundColor = Theme.Surface3;
        b.TextColor = Theme.Text;
        if (glyph != null) { b.ImageSource = Image(glyph, Theme.Text); b.ContentLayout = new Button.ButtonContentLayout(Button.ButtonContentLayout.ImagePosition.Left, 8); }
        return b;
    }

    public static Button Subtle(string id, string text, string glyph = null, double height = 36)
    {
        var b = Base(id, text, height);
        b.BackgroundColor = Colors.Transparent;
        b.TextColor = Theme.TextDim;
        // Narrows Base's 16-unit horizontal padding to 10, so the button hugs its text.
        b.Padding = new Thickness(10, 0);
        if (glyph != null) { b.ImageSource = Image(glyph, Theme.TextDim); b.ContentLayout = new Button.ButtonContentLayout(Button.ButtonContentLayout.ImagePosition.Left, 6); }
        return b;
    }

    /// <summary>Circular icon button (toolbar / FAB). Always carries an accessible
    /// description (SemanticProperties) and a tooltip.</summary>
    public static Button Icon(string id, string glyph, string description, double size = 38, double glyphSize = 15, bool filled = true)
    {
        // The glyph is the button's text in the icon font, not an ImageSource. The radius is
        // truncated, not rounded, so 38 / 3.2 = 11.875 becomes 11.
        var b = new Button
        {
            AutomationId = id, Text = glyph, FontFamily = IconFont, FontSize = glyphSize,
            WidthRequest = size, HeightRequest = size, MinimumWidthRequest = size,
            MinimumHeightRequest = size, CornerRadius = (int)(size / 3.2),
            Padding = 0, BorderWidth = 0,
            BackgroundColor = filled ? Theme.Surface3 : Colors.Transparent,
            TextColor = Theme.Text
        };
        // An icon-only button has no readable text, so the description is its only label for
        // screen readers and its tooltip.
        Describe(b, description);
        return b;
    }

    /// <summary>
    /// One string serves as both the semantic description and the tooltip.
    /// </summary>
    public static void Describe(View v, string description)
    {
        SemanticProperties.SetDescription(v, description);
        ToolTipProperties.SetText(v, description);
    }

    // ---- chips ----

    public static Button Chip(string id, string text, bool selected, double height = 32)
    {
        // A radius of half the height gives pill ends, 16 for the default 32. Colours are left to
        // SetChip so creation and later re-marking share one style.
        var b = new Button
        {
            AutomationId = id, Text = text, FontSize = 13,
            HeightRequest = height, MinimumHeightRequest = height,
            CornerRadius = (int)(height / 2), Padding = new Thickness(13, 0),
            BorderWidth = 1
        };
        SetChip(b, selected);
        return b;
    }

    public static void SetChip(Button b, bool selected)
    {
        // Each branch sets all four properties, so a chip can flip between states any number of
        // times without leftover styling. Theme.Accent is read when this runs and is not bound to
        // the resource.
        if (selected)
        {
            b.BackgroundColor = Theme.Accent;
            b.BorderColor = Theme.Accent;
            b.TextColor = Theme.OnAccent;
            b.FontAttributes = FontAttributes.Bold;
        }
        else
        {
            b.BackgroundColor = Theme.Surface2;
            b.BorderColor = Theme.Stroke;
            b.TextColor = Theme.Text;
            b.FontAttributes = FontAttributes.None;
        }
    }

    // ---- surfaces ----

    public static Border Card(View content, double padding = 18, Color background = null, double radius = 14) => new Border
    {
        Content = content, Padding = new Thickness(padding),
        BackgroundColor = background ?? Theme.Surface,
        Stroke = new SolidColorBrush(Theme.Stroke), StrokeThickness = 1,
        StrokeShape = new Shapes.RoundRectangle { CornerRadius = radius }
    };

    /// <summary>Accent 'PRO' micro-badge, coloured by the current theme accent.</summary>
    public static Border ProChip(double size = 10)
    {
        // InputTransparent lets taps pass through the badge to the control under it.
        var b = new Border { Padding = new Thickness(6, 1), StrokeThickness = 0, InputTransparent = true,
            HorizontalOptions = LayoutOptions.Start, VerticalOptions = LayoutOptions.Center,
            StrokeShape = new Shapes.RoundRectangle { CornerRadius = 6 },
            Content = new Label { Text = L.T("PRO_CHIP"), FontSize = size, FontAttributes = FontAttributes.Bold,
                TextColor = Theme.OnAccent, VerticalTextAlignment = TextAlignment.Center } };
        // Bound to the resource key, so the badge follows accent changes.
        b.SetDynamicResource(VisualElement.BackgroundColorProperty, "AccentColor");
        return b;
    }

    // Corner badge on a Pro-gated control: it MARKS a locked control without
    // hiding it or swapping its layout. When unlocked the control is returned
    // untouched.
    public static View WithPro(View control, bool locked)
    {
        // An unlocked control comes back as the same instance, so callers cannot assume they get a
        // wrapper.
        if (!locked) return control;
        var badge = ProChip(9);
        badge.HorizontalOptions = LayoutOptions.End;
        badge.VerticalOptions = LayoutOptions.Start;
        // Negative top and right margins push the badge 7 units past the control's top-right
        // corner. Because it is added after the control in the single-cell Grid, it is drawn on
        // top.
        badge.Margin = new Thickness(0, -7, -7, 0);
        // The holder copies the control's layout options so that wrapping does not change how the
        // control is placed in its parent.
        var holder = new Grid { HorizontalOptions = control.HorizontalOptions, VerticalOptions = control.VerticalOptions };
        holder.Add(control);
        holder.Add(badge);
        return holder;
    }

    public static Border Badge(string text, Color bg = null) => new Border
    {
        Padding = new Thickness(6, 1), StrokeThickness = 0,
        BackgroundColor = bg ?? Color.FromArgb("#CC0C0E10"),
        StrokeShape = new Shapes.RoundRectangle { CornerRadius = 5 },
        InputTransparent = true,
        HorizontalOptions = LayoutOptions.Start, VerticalOptions = LayoutOptions.Start,
        Content = new Label { Text = text, FontSize = 10, FontAttributes = FontAttributes.Bold, TextColor = Theme.Text }
    };

    public static BoxView Divider() => new BoxView
    {
        HeightRequest = 1, Color = Theme.Stroke, Margin = new Thickness(0, 4)
    };

    // ---- rows ----

    public static (View row, Switch toggle) SwitchRow(string id, string title, string subtitle, bool value)
    {
        // The returned Switch lets the caller read it and subscribe to changes. The row itself is
        // only layout.
        var toggle = new Switch { AutomationId = id, IsToggled = value, VerticalOptions = LayoutOptions.Center };
        toggle.SetDynamicResource(Switch.OnColorProperty, "AccentColor");
        SemanticProperties.SetDescription(toggle, title);
        var text = new VerticalStackLayout
        {
            Spacing = 2, VerticalOptions = LayoutOptions.Center,
            Children = { Text(title), }
        };
        // An empty or null subtitle leaves the row as a single title line.
        if (!string.IsNullOrEmpty(subtitle)) text.Children.Add(Caption(subtitle));
        // The Star column takes the remaining width for the text, and the Auto column keeps the
        // switch at its natural size on the right.
        var grid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 14, MinimumHeightRequest = 40
        };
        grid.Add(text, 0, 0);
        grid.Add(toggle, 1, 0);
        return (grid, toggle);
    }

    public static (View row, Entry entry) NumberBox(string id, int value, string unit, double width = 90)
    {
        // Formatting with the invariant culture keeps the initial text free of culture-specific
        // digit grouping.
        var entry = new Entry
        {
            AutomationId = id, Text = value.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Keyboard = Microsoft.Maui.Keyboard.Numeric, WidthRequest = width,
            FontSize = 14, TextColor = Theme.Text, BackgroundColor = Theme.Surface2,
            HorizontalTextAlignment = TextAlignment.End
        };
        var stack = new HorizontalStackLayout { Spacing = 8, VerticalOptions = LayoutOptions.Center, Children = { entry } };
        if (!string.IsNullOrEmpty(unit))
        {
            var u = Caption(unit);
            u.VerticalTextAlignment = TextAlignment.Center;
            stack.Children.Add(u);
        }
        return (stack, entry);
    }

    public static int ReadInt(Entry e, int fallback, int min, int max)
    {
        // Drops every non-digit character, so "12a3" becomes "123", "1,200" becomes "1200" and
        // "-5" becomes "5".
        var digits = new string((e.Text ?? "").Where(char.IsDigit).ToArray());
        // Capping the digit string at 9 keeps it within int range (999,999,999 is the largest
        // allowed). The fallback is returned as-is and is not clamped. Example: "123" with min 0
        // and max 100 gives 100.
        if (digits.Length == 0 || digits.Length > 9 || !int.TryParse(digits, out var v)) return fallback;
        return Math.Clamp(v, min, max);
    }

    /// <summary>The shared modal entrance - overlay fade in plus a 14 px card rise.</summary>
    public static async Task ShowAnimated(VisualElement overlay, VisualElement card)
    {
        // Opacity is zeroed before the overlay becomes visible, so it never shows at full strength
        // before fading in.
        overlay.Opacity = 0;
        overlay.IsVisible = true;
        if (card is not null) card.TranslationY = 14;
        // Waits for both animations, which finishes after the longer 180 ms one. A missing card is
        // replaced by an already-completed task.
        await Task.WhenAll(
            overlay.FadeTo(1, 140, Easing.CubicOut),
            card?.TranslateTo(0, 0, 180, Easing.CubicOut) ?? Task.FromResult(true));
    }

    /// <summary>Wrapping grid of <see cref="Chip"/>s over <paramref name="labels"/>,
    /// calling <paramref name="onChange"/> with the picked index. Returns the wrap
    /// container (for insertion into pages) and a setter that re-marks the
    /// selection. When <paramref name="isPro"/>(index) is true, that chip gets a
    /// corner Pro badge (<see cref="WithPro"/>) - marked, never hidden.</summary>
    public static (FlexLayout wrap, Action<int> setSelected) ChipGroup(
        string idPrefix, IReadOnlyList<string> labels, int selected,
        Action<int> onChange, Func<int, bool> isPro = null)
    {
        var wrap = new FlexLayout { Wrap = FlexWrap.Wrap, Direction = FlexDirection.Row, AlignItems = FlexAlignItems.Start };
        var buttons = new List<Button>();
        for (int i = 0; i < labels.Count; i++)
        {
            // Copies the index because the for-loop variable is shared across iterations, and
            // capturing it would hand every handler its final value.
            int idx = i;
            var b = Chip($"{idPrefix}_{i}", labels[i], i == selected);
            // Clicking only reports the index; the highlight moves only when the caller invokes
            // the returned setter.
            b.Clicked += (_, _) => onChange(idx);
            buttons.Add(b);
            // With no isPro function, no chip is badged.
            var holder = WithPro(b, isPro != null && isPro(i));
            // The margin goes on the holder, the chip itself when unbadged, so wrapped chips keep
            // 8 units of space to the right and below.
            holder.Margin = new Thickness(0, 0, 8, 8);
            wrap.Add(holder);
        }
        // The setter only restyles; it doesn't call onChange. An index outside the range deselects
        // every chip, which is a way to clear the selection.
        return (wrap, s =>
        {
            // Walks the kept buttons rather than the wrap's children, so badge holders do not
            // shift the indices.
            for (int i = 0; i < buttons.Count; i++) SetChip(buttons[i], i == s);
        });
    }
}

/// <summary>ScrollView that scrolls on both axes, with the platform's default
/// scroll bar behaviour.</summary>
public sealed class ZoomScrollView : ScrollView
{
    /// <summary>
    /// Both axes are set in the constructor, so every instance starts scrolling two ways. Callers
    /// can still change this afterwards.
    /// </summary>
    public ZoomScrollView()
    {
        Orientation = ScrollOrientation.Both;
        HorizontalScrollBarVisibility = ScrollBarVisibility.Default;
        VerticalScrollBarVisibility = ScrollBarVisibility.Default;
    }
}
