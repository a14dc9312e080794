using Microsoft.Maui.Controls.Hosting;
using Microsoft.Maui.Hosting;
using Photoport.Services;
using Photoport.WinUI;

namespace Photoport;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();
        // The bridge is assigned before handlers are configured and before Build, so startup code
        // can already resolve it.
        PlatformBridge.Current = new WindowsPlatformBridge();
        WindowsPlatformBridge.ConfigureHandlers();
        return builder.Build();
    }
}
