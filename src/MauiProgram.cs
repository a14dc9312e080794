using Microsoft.Maui.Controls.Hosting;
using Microsoft.Maui.Hosting;
using Photoport.Services;
#if WINDOWS
using Photoport.WinUI;
#endif

namespace Photoport;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();
        // The bridge is assigned before handlers are configured and before Build, so startup code
        // can already resolve it. Elsewhere the start sets PlatformBridge.Current before it calls
        // CreateMauiApp.
#if WINDOWS
        PlatformBridge.Current = new WindowsPlatformBridge();
        WindowsPlatformBridge.ConfigureHandlers();
#endif
        return builder.Build();
    }
}
