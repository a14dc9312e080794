namespace Photoport.Services;

/// <summary>Storefront operations the Pro panels need.</summary>
public interface IStoreService
{
    /// <summary>True when the current user owns Pro.</summary>
    Task<bool> IsProOwnedAsync();

    /// <summary>Purchase a listing by its Store id. False tuple = cancel/fail with reason.</summary>
    Task<(bool ok, string message)> PurchaseAsync(string storeId);
}

/// <summary>Photoport Pro listing.</summary>
public static class ProAddOn
{
    /// <summary>
    /// The id is passed to IStoreService.PurchaseAsync and must match the listing id exactly.
    /// </summary>
    public const string StoreId = "PRO_ADDON_STOREID";
}

/// <summary>Lifetime tier.</summary>
public static class LifetimeAddOn
{
    /// <summary>
    /// Kept separate from Pro so each tier is bought under its own id.
    /// </summary>
    public const string StoreId = "LIFETIME_ADDON_STOREID";
}

/// <summary>Yearly subscription tier.</summary>
public static class ProYearlyAddOn
{
    /// <summary>
    /// A purchase under this id is a separate listing from the lifetime tier.
    /// </summary>
    public const string StoreId = "PRO_YEARLY_ADDON_STOREID";
}
