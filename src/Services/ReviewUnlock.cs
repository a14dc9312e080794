namespace Photoport.Services;

/// <summary>
/// The review code (Settings, seven taps on the version): checked like a licence key, and on
/// success turns Pro on the same way.
/// </summary>
public static class ReviewUnlock
{
    public static bool TryUnlock(string? code) => ProManager.ActivateKey(code);
}
