using Microsoft.Maui.Graphics;

namespace Photoport.Services;

/// <summary>
/// Colours of the code-built views: the values of Resources/Styles/Colors.xaml, plus Warning and
/// Scrim, which the XAML does not define.
/// </summary>
public static class Theme
{
    public static readonly Color Bg = Color.FromArgb("#111316");
    public static readonly Color RailBg = Color.FromArgb("#0C0E10");
    public static readonly Color Surface = Color.FromArgb("#181A1E");
    public static readonly Color Surface2 = Color.FromArgb("#202326");
    public static readonly Color Surface3 = Color.FromArgb("#2A2D33");
    public static readonly Color Stroke = Color.FromArgb("#2E3138");
    public static readonly Color Text = Color.FromArgb("#F2F3F5");
    public static readonly Color TextDim = Color.FromArgb("#A9AEB6");
    public static readonly Color TextFaint = Color.FromArgb("#8E939B");
    public static readonly Color Accent = Color.FromArgb("#5AA9FF");
    public static readonly Color OnAccent = Color.FromArgb("#0A1220");
    public static readonly Color Danger = Color.FromArgb("#F26464");
    public static readonly Color Success = Color.FromArgb("#3DDC97");
    public static readonly Color Warning = Color.FromArgb("#F2B24C");
    public static readonly Color Scrim = Color.FromArgb("#B3000000");

    /// <summary>Puts the colours into the application's resources under the Colors.xaml keys, so
    /// dynamic resources and the code-built views agree.</summary>
    public static void Apply()
    {
        if (Application.Current is not { } app) return;
        var r = app.Resources;
        r["PageBg"] = Bg; r["RailBg"] = RailBg; r["Surface"] = Surface; r["Surface2"] = Surface2;
        r["Surface3"] = Surface3; r["StrokeColor"] = Stroke; r["TextColor"] = Text;
        r["TextDimColor"] = TextDim; r["TextFaintColor"] = TextFaint; r["AccentColor"] = Accent;
        r["OnAccentColor"] = OnAccent; r["DangerColor"] = Danger; r["SuccessColor"] = Success;
    }
}
