using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Extensions.Options;
using PostHog;
using PostHog.Library;

namespace CalneLio;

/// <summary>
/// Product telemetry for the Studio, sent to PostHog. Events are segmented by
/// the `platform` event property ("windows" here) and keyed by an install GUID
/// until a user is known.
/// </summary>
public static class AnalyticsService
{
    /// <summary>
    /// Presence of this file, not its contents, records that first-launch handling already ran.
    /// </summary>
    const string FirstLaunchMarkerName = "analytics-first-launch-sent.txt";

    static PostHogClient? _client;
    static string? _uid;
    static string? _installId;
    static bool _installIdPreexisted;

    /// <summary>
    /// Any failure leaves the client null, which turns every later call into a no-op.
    /// </summary>
    public static void Setup()
    {
        try
        {
            _installId = ResolveInstallId();
            _client = new PostHogClient(new PostHogOptions
            {
                ProjectToken = "<POSTHOG_PROJECT_TOKEN>",
                HostUrl = new Uri("https://us.i.posthog.com"),
                FlushAt = 1
            });
        }
        catch
        {
            _client = null;
        }
    }

    public static void SetUser(string uid) => _uid = uid;
    public static void Reset() => _uid = null;

    /// <summary>
    /// Capture an event. Silent if analytics aren't configured. Auto-attaches
    /// `platform: "windows"` so PostHog can segment cross-platform funnels and
    /// `install_id` so sign-in events reconcile with the same install's funnel.
    /// </summary>
    public static void Capture(string eventName, Dictionary<string, object>? properties = null)
    {
        // Both must be set by Setup; until then events are dropped, not queued.
        if (_client is null || _installId is null) return;
        try
        {
            // The caller's dictionary is reused and mutated, so the added keys become visible to
            // the caller.
            var p = properties ?? new Dictionary<string, object>();
            p["platform"] = "windows";
            p["install_id"] = _installId;
            p["$app_version"] = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "unknown";
            p["$os"] = "Windows";
            p["$os_version"] = Environment.OSVersion.Version.ToString();
            // The install id is the distinct id until a user is known, after which events go to
            // the user id.
            _client.Capture(_uid ?? _installId, eventName, p);
        }
        catch { /* analytics must never crash the app */ }
    }

    /// <summary>
    /// Merges pre-login activity onto a newly authenticated account by aliasing
    /// the install id to the user id.
    /// </summary>
    public static void Identify(string uid)
    {
        if (_client is not null && _installId is not null)
        {
            // Fire-and-forget: the alias is not awaited, so its failures are not caught here.
            try { _ = _client.AliasAsync(_installId, uid); }
            catch { }
        }
        _uid = uid;
    }

    /// <summary>
    /// Fires `app_first_launch` exactly once per install. Uses a marker file
    /// so the event is decoupled from setup success. Skips when install-id.txt
    /// already existed at setup (an upgrade, not a first install).
    /// </summary>
    public static void CaptureFirstLaunchIfNeeded()
    {
        try
        {
            var marker = Path.Combine(TelemetryDir(), FirstLaunchMarkerName);
            // The marker is written before capturing, so a failed send is never retried and the
            // event fires at most once.
            if (File.Exists(marker)) return;
            Directory.CreateDirectory(TelemetryDir());
            File.WriteAllText(marker, DateTimeOffset.UtcNow.ToString("O"));
            // Only a freshly generated install id counts as a first install; an existing id file
            // means an upgrade.
            if (!_installIdPreexisted) Capture("app_first_launch");
        }
        catch { }
    }

    /// <summary>
    /// Flush pending events before app exit so the tail end of a session still
    /// lands.
    /// </summary>
    public static void Shutdown()
    {
        // The field is cleared first so concurrent Capture calls stop using a client that is being
        // disposed.
        var client = _client;
        _client = null;
        if (client is null) return;
        try
        {
            // Waits at most two seconds for the final flush so exit is not held up by a slow
            // network.
            System.Threading.Tasks.Task.Run(() => client.DisposeAsync().AsTask()).Wait(TimeSpan.FromSeconds(2));
        }
        catch { }
    }

    static string ResolveInstallId()
    {
        var dir = TelemetryDir();
        var path = Path.Combine(dir, "install-id.txt");
        try
        {
            if (File.Exists(path))
            {
                var existing = File.ReadAllText(path).Trim();
                // An empty or whitespace-only file is treated as missing and replaced with a new
                // GUID.
                if (existing.Length > 0)
                {
                    _installIdPreexisted = true;
                    return existing;
                }
            }
        }
        catch { }

        var fresh = Guid.NewGuid().ToString();
        try
        {
            Directory.CreateDirectory(dir);
            // If persisting fails the fresh id is still used for this session, but a new one is
            // generated next launch.
            File.WriteAllText(path, fresh);
        }
        catch { }
        return fresh;
    }

    static string TelemetryDir() => Path.Combine(SettingsStore.AppDataDir, "Telemetry");
}
