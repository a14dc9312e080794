using Photoport.Engine;
using Photoport.Services;

namespace Photoport.Pages;

/// <summary>
/// Library is the first member and so is the default value of a Section.
/// </summary>
public enum Section { Library, Convert, Settings }

/// <summary>
/// What the shell offers the screens: navigation, the Pro panel, confirmation, toasts, the viewer
/// and the conversion queue. Pages depend on this instead of the concrete shell.
/// </summary>
public interface IHost
{
    void Navigate(Section section);
    void ShowPro(ProRequest request);
    void Confirm(string message, string yesText, Action onYes);
    void Toast(string text);
    /// <summary>
    /// The index points into the files list, so it should be within its bounds.
    /// </summary>
    void OpenViewer(IReadOnlyList<PhotoFile> files, int index);
    void AddToQueue(IEnumerable<string> paths, bool navigate);
}
