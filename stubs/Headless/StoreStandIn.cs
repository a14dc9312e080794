// Stand-in for the Microsoft Store, which cannot be had here: it answers unpaid.
using Photoport.Services;

namespace Photoport.Headless;

/// <summary>
/// Stand-in for the Microsoft Store, which can't be had here: it answers unpaid. Only a test's own
/// call may set Owned.
/// </summary>
public sealed class StoreStandIn : IStoreService
{
    public bool Owned { get; set; }

    public Task<bool> IsProOwnedAsync() => Task.FromResult(Owned);

    public Task<(bool ok, string message)> PurchaseAsync(string storeId) =>
        Task.FromResult((false, "The Store is not available on this machine."));
}
