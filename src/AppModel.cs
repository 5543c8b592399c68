/*
 * Central state for the Studio window: auth phase, the signed-in user, filter settings and status
 * messages, with changes reported through the Changed event. Sign-in, either restored at startup
 * or completed from the browser callback, ends in LoadAndMergeAsync. That method chooses cloud or
 * local settings, writes the entitlement lease or starts subscription polling, saves config.json
 * and pushes the effective look to the shared settings channel. Every filter mutation goes through
 * AfterMutation, which pushes at once and debounces the save. The dispatcher passed in owns the
 * save timer, so saves run on that queue.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;

namespace CalneLio;

/// <summary>
/// Restoring is set only while RestoreAsync awaits the cloud session; SignedIn is set only after
/// settings have been loaded and merged.
/// </summary>
public enum AuthPhase
{
    Restoring,
    SignedOut,
    SignedIn
}

/// <summary>
/// The owner should call Dispose to stop polling and the save timer and to release the shared
/// settings channel.
/// </summary>
public sealed class AppModel
{
    readonly CloudSyncService _cloud = new();
    readonly SharedSettingsWriter _sharedSettings = new();
    readonly DispatcherQueue _dispatcher;
    DispatcherQueueTimer? _saveTimer;
    /// <summary>
    /// At most one poll loop is live: each new schedule cancels the previous source, and sign-out
    /// and Dispose cancel it too.
    /// </summary>
    CancellationTokenSource? _pollCts;

    public AuthPhase Phase { get; private set; }
    public TaldaDexUser? User { get; private set; }
    public VcamControlSettings Settings { get; private set; } = VcamControlSettings.Default();
    public SubscriptionSummary? Subscription => Settings.Subscription;
    public bool HoldingOriginal { get; private set; }
    public string Message { get; private set; } = "";
    public string AuthMessage { get; private set; } = "";
    public float PerspectiveStrength => Settings.Filter.PerspectiveStrength;
    /// <summary>
    /// Derived on every read from the stored strength, so it is never saved separately.
    /// </summary>
    public PortraitLensPresetId PortraitLens => TaldaDexPortraitLens.Nearest(PerspectiveStrength).Id;
    public bool SharedSettingsAvailable => _sharedSettings.IsAvailable;

    public event Action? Changed;
    public event Action<string>? LogEmitted;

    void Log(string message) => LogEmitted?.Invoke(message);
    void Notify() => Changed?.Invoke();

    public AppModel(DispatcherQueue dispatcher)
    {
        _dispatcher = dispatcher;
        // A failed open is only logged; PushEffective then returns early, so the filter never
        // reaches the channel.
        if (!_sharedSettings.TryOpen(out var error)) Log("WARNING: could not open settings channel: " + error);
    }

    // ----- Auth lifecycle ----------------------------------------------------

    /// <summary>Restores a saved session (refreshing the token) or falls to signed-out.</summary>
    public async Task RestoreAsync()
    {
        // Published before the await so listeners can show progress during the token refresh.
        Phase = AuthPhase.Restoring;
        Notify();
        var user = await _cloud.RestoreSessionAsync();
        if (user == null)
        {
            // The signed-out path reads only the local file and never contacts the cloud.
            Settings = SettingsStore.Load();
            PushEffective();
            Phase = AuthPhase.SignedOut;
            Notify();
            return;
        }
        User = user;
        // SetUser rather than Identify: a restored session is already tied to this account, so no
        // alias is sent.
        AnalyticsService.SetUser(user.Uid);
        // The token is refreshed before the merge, so the telemetry credential matches the user
        // even when the cloud pull fails.
        await RefreshTelemetryTokenIfNeededAsync();
        await LoadAndMergeAsync();
        Phase = AuthPhase.SignedIn;
        Notify();
    }

    public void BeginSignIn(string provider)
    {
        AnalyticsService.Capture("sign_in_started", new() { ["provider"] = provider });
        _cloud.StartLogin(provider);
        AuthMessage = "Continue in your browser, then return to TaldaDex.";
        Notify();
    }

    /// <summary>Handles the taldadex://auth callback delivered by the OS.</summary>
    public async Task HandleAuthCallbackAsync(Uri uri)
    {
        // URIs with another scheme or host are ignored without a log entry.
        if (!string.Equals(uri.Scheme, "taldadex", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(uri.Host, "auth", StringComparison.OrdinalIgnoreCase)) return;
        var token = QueryValue(uri, "token");
        var state = QueryValue(uri, "state");
        if (token == null || state == null)
        {
            Log("Auth callback was missing token or state.");
            return;
        }
        AuthMessage = "Completing sign-in...";
        Notify();
        try
        {
            // If this throws, Phase stays unchanged and the exception text is shown through
            // AuthMessage instead.
            User = await _cloud.CompleteSignInAsync(token, state);
            AnalyticsService.Identify(User.Uid);
            AnalyticsService.Capture("sign_in_completed");
            AuthMessage = "";
            await RefreshTelemetryTokenIfNeededAsync();
            await LoadAndMergeAsync();
            Phase = AuthPhase.SignedIn;
            Log("Signed in as " + (User.Email ?? User.Uid) + ".");
        }
        catch (Exception ex)
        {
            AuthMessage = ex.Message;
            Log("Sign-in failed: " + ex.Message);
        }
        Notify();
    }

    /// <summary>
    /// Takes the first matching key. Example: for "?token=a%2Bb&amp;state=x+y", token gives
    /// "a%2Bb", which unescapes to "a+b"; state gives "x+y", where '+' becomes a space first, so it
    /// returns "x y". Pairs with no key or no '=' are skipped.
    /// </summary>
    static string? QueryValue(Uri uri, string name)
    {
        var query = uri.Query.TrimStart('?');
        foreach (var part in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = part.IndexOf('=');
            if (eq <= 0) continue;
            var key = Uri.UnescapeDataString(part[..eq]);
            if (string.Equals(key, name, StringComparison.Ordinal))
                return Uri.UnescapeDataString(part[(eq + 1)..].Replace('+', ' '));
        }
        return null;
    }

    public void SignOut()
    {
        // Captured before Reset so the event is still attributed to the user id.
        AnalyticsService.Capture("sign_out");
        AnalyticsService.Reset();
        // Stops any poll loop; RefreshSubscriptionAsync also returns early once Phase is no longer
        // SignedIn.
        _pollCts?.Cancel();
        _cloud.SignOut();
        TelemetryCredential.Clear();
        User = null;
        // Reset settings to defaults but keep the subscription summary.
        var subscription = Settings.Subscription;
        // Defaults replace the user's look, but the subscription summary survives and is written
        // to config.json.
        Settings = VcamControlSettings.Default();
        Settings.Subscription = subscription;
        SaveLocalQuiet();
        Message = "";
        AuthMessage = "";
        Phase = AuthPhase.SignedOut;
        PushEffective();
        Notify();
    }

    // ----- Settings ----------------------------------------------------------

    async Task LoadAndMergeAsync()
    {
        var local = SettingsStore.Load();
        try
        {
            var cloud = await _cloud.PullCloudSettingsAsync();
            // Cloud settings win only when they exist and are non-null; otherwise the local copy
            // is kept.
            Settings = cloud.Exists && cloud.Settings != null ? cloud.Settings : local;
            // Subscription comes from the cloud result, falling back to the local copy.
            Settings.Subscription = cloud.Subscription ?? local.Subscription;
            // With no subscription in the cloud result, polling starts (up to 12 pulls, 4 seconds
            // apart).
            if (cloud.Subscription != null) TryWriteLease(cloud.Subscription);
            else SchedulePostBillingPolling();
            Message = "";
        }
        catch (Exception ex)
        {
            // On failure the local copy is used whole, including its subscription.
            Settings = local;
            Message = "Using local settings. Cloud sync could not be reached.";
            Log("Cloud pull failed: " + ex.Message);
        }
        // Both paths save locally and push, so the channel and the file always match the chosen
        // settings.
        SaveLocalQuiet();
        PushEffective();
    }

    void SaveLocalQuiet()
    {
        try { SettingsStore.Save(Settings); }
        catch (Exception ex) { Log("WARNING: could not save config.json: " + ex.Message); }
    }

    /// <summary>
    /// Debounce: Stop then Start restarts the 500 ms wait. Mutations at 0, 200 and 400 ms give one
    /// save at about 900 ms.
    /// </summary>
    void ScheduleSave()
    {
        if (_saveTimer == null)
        {
            _saveTimer = _dispatcher.CreateTimer();
            _saveTimer.Interval = TimeSpan.FromMilliseconds(500);
            _saveTimer.IsRepeating = false;
            _saveTimer.Tick += async (_, _) => await SaveNowAsync();
        }
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    async Task SaveNowAsync()
    {
        SaveLocalQuiet();
        // The local save always runs; the cloud push happens only when signed in.
        if (Phase != AuthPhase.SignedIn) return;
        try
        {
            await _cloud.PushCloudSettingsAsync(Settings.NormalizedForProduct());
            // Clears only the two messages that save and load set, leaving other messages such as
            // checkout errors.
            if (Message.StartsWith("Settings are saved", StringComparison.Ordinal) ||
                Message.StartsWith("Using local settings", StringComparison.Ordinal))
            {
                Message = "";
                Notify();
            }
        }
        catch (Exception ex)
        {
            Message = "Settings are saved on this PC, but cloud sync needs attention.";
            Log("Cloud push failed: " + ex.Message);
            Notify();
        }
    }

    // ----- Mutations ---------------------------------------------------------

    public void SetFilterValue(FilterControlKey key, float value)
    {
        // Any slider change turns the filter on; values are clamped, so 1.3 is stored as 1.
        Settings.Filter.Enabled = true;
        Settings.Filter.SetValue(key, Math.Clamp(value, 0f, 1f));
        // Relabels the look: if all values still match a preset, that preset is kept; otherwise
        // the look becomes Custom.
        Settings.LookPreset = MatchingPreset() ?? LookPresetId.Custom;
        AfterMutation();
    }

    public void ApplyPreset(LookPresetId id)
    {
        if (id == LookPresetId.None)
        {
            Settings.Filter.Enabled = false;
            Settings.LookPreset = LookPresetId.None;
            AfterMutation();
            return;
        }
        Settings.Filter.Enabled = true;
        var preset = System.Linq.Enumerable.FirstOrDefault(TaldaDexLook.Presets, p => p.Id == id);
        // An unknown preset, or one without values, marks the look Custom and leaves the slider
        // values as they are.
        if (preset?.Values == null) { Settings.LookPreset = LookPresetId.Custom; AfterMutation(); return; }
        foreach (var pair in preset.Values) Settings.Filter.SetValue(pair.Key, pair.Value);
        // Presets also reset Gain and MaskBypass, which the sliders never touch.
        Settings.Filter.Gain = 1f;
        Settings.Filter.MaskBypass = false;
        Settings.LookPreset = id;
        AfterMutation();
    }

    public void SetSharpen(QualityPresetId quality)
    {
        Settings.Filter.Quality = quality;
        AfterMutation();
    }

    public void SetTone(ToneId tone)
    {
        Settings.Filter.Tone = tone;
        AfterMutation();
    }

    public void SetPortraitLens(PortraitLensPresetId id)
    {
        var preset = TaldaDexPortraitLens.Preset(id);
        Settings.Filter.PerspectiveStrength = Math.Clamp(preset.Strength, 0f, 1f);
        AfterMutation();
    }

    public void SetCameraId(string cameraId)
    {
        Settings.CameraId = cameraId;
        AfterMutation();
    }

    public void SetHoldingOriginal(bool holding)
    {
        // Returns early when the value is unchanged, which avoids redundant pushes and
        // notifications.
        if (HoldingOriginal == holding) return;
        HoldingOriginal = holding;
        PushEffective();
        Notify();
    }

    /// <summary>
    /// The push is immediate so the camera reflects the change at once; only the disk and cloud
    /// writes are delayed.
    /// </summary>
    void AfterMutation()
    {
        PushEffective();
        ScheduleSave();
        Notify();
    }

    LookPresetId? MatchingPreset()
    {
        foreach (var preset in TaldaDexLook.Presets)
        {
            if (preset.Values == null) continue;
            // Tolerance is 0.005: a stored 0.503 matches a preset's 0.5. Presets are checked in
            // order and the first match wins; a preset with an empty Values map matches any
            // settings.
            var allMatch = System.Linq.Enumerable.All(preset.Values,
                pair => Math.Abs(Settings.Filter.Value(pair.Key) - pair.Value) < 0.005f);
            if (allMatch) return preset.Id;
        }
        return null;
    }

    // ----- Effective filter --------------------------------------------------

    /// <summary>
    /// Writes the effective look to the shared settings channel. While the original is held,
    /// retouching, sharpening and perspective are switched off.
    /// </summary>
    public void PushEffective()
    {
        if (!_sharedSettings.IsAvailable) return;
        // When disabled or held, the retouch amounts are zero, but sharpen, tone and perspective
        // are still sent. Holding forces those to 0, Natural and 0.
        var enabled = Settings.Filter.Enabled && !HoldingOriginal;
        var f = Settings.Filter;
        var sharpen = HoldingOriginal ? 0f : f.EffectiveSharpen;
        // The channel carries the tone as a uint.
        var tone = (uint)(HoldingOriginal ? ToneId.Natural : f.Tone);
        var perspective = HoldingOriginal ? 0f : f.PerspectiveStrength;
        _sharedSettings.Write(enabled
            ? new RetouchSettings
            {
                ClearSkin = f.ClearSkin,
                EyeBags = f.EyeBags,
                Wrinkles = f.Wrinkles,
                Teeth = f.Teeth,
                EyeWhite = f.EyeWhite,
                EyeSharp = f.EyeSharp,
                Gain = 1f,
                MaskBypass = false,
                Sharpen = sharpen,
                Tone = tone,
                PerspectiveStrength = perspective,
            }
            : new RetouchSettings
            {
                ClearSkin = 0f,
                EyeBags = 0f,
                Wrinkles = 0f,
                Teeth = 0f,
                EyeWhite = 0f,
                EyeSharp = 0f,
                Gain = 1f,
                MaskBypass = false,
                Sharpen = sharpen,
                Tone = tone,
                PerspectiveStrength = perspective,
            });
    }

    // ----- Subscription ------------------------------------------------------

    public async Task RefreshSubscriptionAsync()
    {
        // Does nothing after sign-out, so a poll loop still running becomes harmless.
        if (Phase != AuthPhase.SignedIn) return;
        try
        {
            var cloud = await _cloud.PullCloudSettingsAsync();
            if (cloud.Subscription == null)
            {
                // With no subscription, a trial is requested and the settings are pulled again to
                // pick it up.
                await _cloud.EnsureTrialAsync();
                cloud = await _cloud.PullCloudSettingsAsync();
            }
            if (cloud.Subscription != null) TryWriteLease(cloud.Subscription);
            await RefreshTelemetryTokenIfNeededAsync();
            // Settings are updated, saved and notified only when the pulled summary differs from
            // the current one.
            if (cloud.Subscription != null && cloud.Subscription != Settings.Subscription)
            {
                Settings.Subscription = cloud.Subscription;
                SaveLocalQuiet();
                Notify();
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Writes the entitlement lease for the signed-in user. Best-effort: only logs on failure.
    /// </summary>
    void TryWriteLease(SubscriptionSummary subscription)
    {
        var user = User;
        // A lease is written only for a signed-in user.
        if (user == null) return;
        try { EntitlementLease.Write(user.Uid, subscription); }
        catch (Exception ex) { Log("WARNING: could not write entitlement lease: " + ex.Message); }
    }

    /// <summary>
    /// Ensures a telemetry token exists and matches the current local install identity.
    /// </summary>
    async Task RefreshTelemetryTokenIfNeededAsync()
    {
        var user = User;
        if (user == null) return;
        var installId = TelemetryCredential.InstallId();
        // The token is provisioned only when the stored one does not fit this user and install.
        if (!TelemetryCredential.NeedsRefresh(user.Uid, installId)) return;
        try { TelemetryCredential.Write(await _cloud.ProvisionTelemetryTokenAsync(installId)); }
        catch (Exception ex) { Log("WARNING: could not refresh telemetry token: " + ex.Message); }
    }

    public async Task SubscribeAsync(string plan)
    {
        try
        {
            Launcher.OpenUrl(await _cloud.CreateCheckoutUrlAsync(plan));
            SchedulePostBillingPolling();
        }
        catch (Exception ex) { Message = ex.Message; Notify(); }
    }

    public async Task OpenManageSubscriptionAsync()
    {
        try
        {
            Launcher.OpenUrl(await _cloud.CreatePortalUrlAsync());
            SchedulePostBillingPolling();
        }
        catch (Exception ex) { Message = ex.Message; Notify(); }
    }

    void SchedulePostBillingPolling()
    {
        // Cancels the previous loop before starting a new one.
        _pollCts?.Cancel();
        var cts = new CancellationTokenSource();
        _pollCts = cts;
        _ = PollForEntitlementUpdateAsync(cts.Token);
    }

    async Task PollForEntitlementUpdateAsync(CancellationToken token)
    {
        // Up to 12 attempts, 4 seconds apart, so about 48 seconds plus request time. Cancellation
        // during the delay returns at once; during a refresh, it takes effect at the next check.
        for (var attempt = 0; attempt < 12 && !token.IsCancellationRequested; attempt++)
        {
            try { await Task.Delay(TimeSpan.FromSeconds(4), token); }
            catch (TaskCanceledException) { return; }
            await RefreshSubscriptionAsync();
        }
    }

    public void ClearMessage()
    {
        // Skips the notification when there is nothing to clear.
        if (Message.Length == 0) return;
        Message = "";
        Notify();
    }

    public void Dispose()
    {
        _pollCts?.Cancel();
        _saveTimer?.Stop();
        _sharedSettings.Dispose();
    }
}
