namespace Photoport.Services;

/// <summary>Asks for a store review once, after a good batch.</summary>
public static class ReviewPrompt
{
    public static void OnGoodBatch()
    {
        if (AppSettings.ReviewAsked) return;
        // The Windows bridge reads ReviewAsked itself before asking, so it is recorded only after
        // the request has started.
        _ = PlatformBridge.Current.RequestReviewAsync();
        AppSettings.ReviewAsked = true;
    }
}
