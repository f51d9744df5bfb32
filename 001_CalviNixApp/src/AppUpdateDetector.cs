using CalviNix.Core;

namespace CalviNix.App;

/// <summary>Notes in analytics that the app runs a new version since its last start.</summary>
public static class AppUpdateDetector
{
    private const string LastVersionKey = "last_run_version";

    public static void RunOnStartup(IKeyValueStore store, AnalyticsService analytics, string version)
    {
        var previous = store.Get(LastVersionKey);
        // The first start has nothing to compare with and only records the version.
        if (!string.IsNullOrEmpty(previous) && previous != version)
            analytics.Track("app_updated", new() { ["from_version"] = previous, ["to_version"] = version });
        if (previous != version) store.Set(LastVersionKey, version);
    }
}
