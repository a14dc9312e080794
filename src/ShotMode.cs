/*
 * Reports whether a fixed flag file exists; any exception counts as false.
 */
namespace Photoport;

public static class ShotMode
{
    public static bool Active
    {
        get { try { return File.Exists(@"C:\caps\shotmode.flag"); } catch { return false; } }
    }
}
