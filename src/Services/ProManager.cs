namespace Photoport.Services;

/// <summary>
/// Whether Pro is on for this run. The store (bought or restored) and the licence server (keys)
/// are handed in by the platform part; without them the app stays Free.
/// </summary>
public static class ProManager
{
    public static IStoreService? Store { get; set; }
    public static ILicenseServer? LicenseServer { get; set; }

    public static bool IsPro { get; private set; }

    public static event Action? Changed;

    static void SetPro(bool on)
    {
        if (IsPro == on) return;
        IsPro = on;
        // The handlers rebuild views; a store answer may come back on a worker thread.
        MainThread.BeginInvokeOnMainThread(() => Changed?.Invoke());
    }

    // A missing or failing store counts as not owned.
    static async Task<bool> OwnedAsync()
    {
        try { return Store != null && await Store.IsProOwnedAsync(); }
        catch { return false; }
    }

    // The store decides at launch, so a lapsed subscription goes back to Free.
    public static async Task RefreshAtLaunchAsync() => SetPro(await OwnedAsync());

    // True when the store says Pro is owned; a "not found" leaves the current state.
    public static async Task<bool> RestoreAsync()
    {
        var owned = await OwnedAsync();
        if (owned) SetPro(true);
        return owned;
    }

    public static async Task<(bool ok, string message)> PurchaseAsync(bool yearly)
    {
        if (Store == null) return (false, L.T("PRO_STORE_UNAVAILABLE"));
        var (ok, message) = await Store.PurchaseAsync(yearly ? ProYearlyAddOn.StoreId : ProAddOn.StoreId);
        if (ok) SetPro(true);
        return (ok, message);
    }

    // An empty key is refused before any check; otherwise the licence server decides.
    public static bool ActivateKey(string? key)
    {
        if (string.IsNullOrWhiteSpace(key) || LicenseServer == null) return false;
        if (!LicenseServer.Verify(key.Trim())) return false;
        SetPro(true);
        return true;
    }
}
