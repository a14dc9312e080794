namespace Photoport.WinUI;

/// <summary>Records the last start-up step reached in a small log file in the app's cache folder,
/// so a start that dies early shows where.</summary>
public static class CrashLog
{
    public static void Step(string step)
    {
        try
        {
            var dir = Microsoft.Maui.Storage.FileSystem.CacheDirectory;
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "startup.log"), $"{DateTime.Now:O} {step}{Environment.NewLine}");
        }
        catch { }
    }
}
