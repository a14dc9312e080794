/*
 * Shell subclass that App.CreateWindow uses as the window's root page; its constructor only loads
 * its XAML markup.
 */
namespace Photoport;

public partial class AppShell : Shell
{
    public AppShell()
    {
        InitializeComponent();
    }
}
