/*
 * Checks, downloads and applies releases through a Velopack UpdateManager fed from a web source.
 * If the manager cannot be created, every method returns early or false. In one flow,
 * CheckAndDownloadAsync downloads in the background and stores the result in _pending, and later
 * TryApplyIfIdle or ApplyNow installs it and restarts. TryUpdateFirstAsync checks, downloads and
 * applies in a single call. Failed applies set LastApplyFailed, are logged and tracked, and
 * ConsumeApplyFailed reports them once.
 */
using System;
using System.Threading.Tasks;
using Velopack;
using CalviNix.Core;
using Velopack.Sources;

namespace CalviNix.App;

public sealed class UpdateService
{
    public const string FeedUrl = "https://calvinix.example/win-updates";

    /// <summary>
    /// Null when construction threw, which disables all update work.
    /// </summary>
    private readonly UpdateManager? _mgr;
    private readonly AnalyticsService? _analytics;
    /// <summary>
    /// Assigned only after a download finishes, so HasPendingUpdate never reports a partial
    /// download.
    /// </summary>
    private UpdateInfo? _pending;
    public bool LastApplyFailed { get; private set; }

    public UpdateService(AnalyticsService? analytics = null)
    {
        _analytics = analytics;
        try { _mgr = new UpdateManager(new SimpleWebSource(FeedUrl)); }
        catch { _mgr = null; } // updates disabled
    }

    public async Task CheckAndDownloadAsync()
    {
        if (_mgr == null || !_mgr.IsInstalled) return;
        // Any failure is swallowed without logging, and _pending keeps its earlier value.
        try
        {
            var info = await _mgr.CheckForUpdatesAsync().ConfigureAwait(false);
            // Null means no newer release is available.
            if (info == null) return;
            var nv = VersionOf(info);
            _analytics?.Track("update_available_shown", new() { ["current_version"] = AppServices.AppVersion, ["new_version"] = nv });
            await _mgr.DownloadUpdatesAsync(info).ConfigureAwait(false);
            _pending = info;
            _analytics?.Track("update_downloaded_background", new() { ["new_version"] = nv });
        }
        catch { /* best-effort */ }
    }

    /// <summary>Check, download and apply in one go.
    /// On success the app restarts with the new version.</summary>
    public async Task<bool> TryUpdateFirstAsync()
    {
        if (_mgr == null || !_mgr.IsInstalled) return false;
        try
        {
            var info = await _mgr.CheckForUpdatesAsync().ConfigureAwait(false);
            if (info == null) return false;
            var nv = VersionOf(info);
            _analytics?.Track("update_first_available", new() { ["current_version"] = AppServices.AppVersion, ["new_version"] = nv });
            await _mgr.DownloadUpdatesAsync(info).ConfigureAwait(false);
            _analytics?.Track("update_first_downloaded", new() { ["new_version"] = nv });
            // The following return is reached only if this call returns without throwing.
            _mgr.ApplyUpdatesAndRestart(info);
            return true;
        }
        catch (Exception ex)
        {
            CrashLog.Write("UpdateService.TryUpdateFirst", ex);
            // Exceptions are logged and tracked, and the method returns false instead of
            // rethrowing.
            _analytics?.Track("update_first_failed", new() { ["error"] = ex.Message });
            return false;
        }
    }

    /// <summary>Applies the pending update and restarts iff the update policy allows it.</summary>
    public bool TryApplyIfIdle(bool busy, bool askBefore)
    {
        if (_mgr == null || _pending == null) return false;
        // The policy decides from busy and askBefore; the first argument is always true here.
        if (!UpdatePolicy.ShouldAutoInstall(true, busy, askBefore)) return false;
        try
        {
            // The 30 is a fixed value sent with the event; no waiting happens in this method.
            _analytics?.Track("update_auto_install_triggered", new() { ["idle_grace_sec"] = 30, ["new_version"] = VersionOf(_pending) });
            _mgr.ApplyUpdatesAndRestart(_pending);
            return true;
        }
        catch (Exception ex) { OnApplyFailed(ex, "auto"); return false; }
    }

    /// <summary>True when a downloaded update is ready to install.</summary>
    public bool HasPendingUpdate => _pending != null;
    public string? PendingVersion => _pending != null ? VersionOf(_pending) : null;
    public bool IsInstalled => _mgr?.IsInstalled ?? false;

    /// <summary>Manual "Update now": restart with the downloaded update. Returns false if nothing is pending.</summary>
    public bool ApplyNow()
    {
        if (_mgr == null || _pending == null) return false;
        try { _mgr.ApplyUpdatesAndRestart(_pending); return true; }
        catch (Exception ex) { OnApplyFailed(ex, "manual"); return false; }
    }

    private void OnApplyFailed(Exception ex, string trigger)
    {
        // The flag stays set until ConsumeApplyFailed reads it.
        LastApplyFailed = true;
        CrashLog.Write("UpdateService.Apply(" + trigger + ")", ex);
        _analytics?.Track("update_apply_failed", new()
        {
            ["trigger"] = trigger,
            ["new_version"] = _pending != null ? VersionOf(_pending) : "unknown",
            ["error"] = ex.Message,
        });
    }

    /// <summary>True once if the last automatic/manual apply failed; resets the flag.</summary>
    public bool ConsumeApplyFailed()
    {
        // After one failure, two calls return true and then false.
        if (!LastApplyFailed) return false;
        LastApplyFailed = false;
        return true;
    }

    private static string VersionOf(UpdateInfo info)
    {
        // A null anywhere in the chain, or an exception, yields "unknown".
        try { return info.TargetFullRelease?.Version?.ToString() ?? "unknown"; }
        catch { return "unknown"; }
    }
}
