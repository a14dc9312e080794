/*
 * Holds icon characters as string constants, each one UTF-16 unit in the Unicode Private Use Area,
 * so each draws as an icon only in a font that defines that code point.
 */
namespace Photoport.Pages;

/// <summary>
/// Segoe MDL2 Assets code points used by the pages.
/// </summary>
public static class Glyphs
{
    /// <summary>
    /// Because these are const, every value is copied into calling code at compile time, so
    /// changing one needs its callers rebuilt.
    /// </summary>
    public const string Photo = "\uE8B9";
    public const string Folder = "\uE8B7";
    public const string FolderOpen = "\uE838";
    public const string Convert = "\uE8AB";
    public const string Settings = "\uE713";
    public const string Star = "\uE734";
    /// <summary>
    /// StarFill is its own character, one code point above Star, so switching between the two means
    /// swapping the whole string.
    /// </summary>
    public const string StarFill = "\uE735";
    public const string Back = "\uE72B";
    public const string Left = "\uE76B";
    /// <summary>
    /// Left and Right are consecutive code points.
    /// </summary>
    public const string Right = "\uE76C";
    public const string ZoomIn = "\uE8A3";
    public const string ZoomOut = "\uE71F";
    public const string Fit = "\uE9A6";
    /// <summary>
    /// BackToWindow, next, sits one code point below FullScreen.
    /// </summary>
    public const string FullScreen = "\uE740";
    public const string BackToWindow = "\uE73F";
    public const string RotateLeft = "\uE7AD";
    public const string Info = "\uE946";
    public const string Location = "\uE81D";
    public const string Delete = "\uE74D";
    public const string Close = "\uE711";
    public const string Add = "\uE710";
    public const string Check = "\uE8FB";
    public const string Play = "\uE768";
    public const string Stop = "\uE71A";
    public const string Filter = "\uE71C";
    public const string Sort = "\uE8CB";
    public const string SelectAll = "\uE8B3";
    public const string Document = "\uE8A5";
    public const string Lock = "\uE72E";
    public const string Warning = "\uE7BA";
    public const string Error = "\uE783";
    public const string Camera = "\uE722";
    public const string Calendar = "\uE787";
    public const string Shield = "\uEA18";
    public const string Rename = "\uE8AC";
    public const string Eye = "\uE7B3";
    public const string Globe = "\uE774";
    public const string Clear = "\uE894";
    public const string Refresh = "\uE72C";
    public const string Link = "\uE71B";
    public const string Upload = "\uE898";
    public const string Checkbox = "\uE739";
    /// <summary>
    /// CheckboxOn is the code point right after Checkbox.
    /// </summary>
    public const string CheckboxOn = "\uE73A";
    public const string Pictures = "\uE91B";
    public const string Library = "\uE8F1";
    /// <summary>
    /// More is the last constant, and no two names here share a code point.
    /// </summary>
    public const string More = "\uE712";
}
