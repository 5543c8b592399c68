/*
 * Tests the account paths of AppModel: restore, the auth callback, beginning sign-in and sign-out.
 * They check the phase, settings, log lines and the files written under the app data folder. Each
 * test starts from RestoredModelAsync, so RestoreAsync has already run and every log line lands in
 * _log.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace CalneLio.Tests;

/// <summary>
/// The account paths as the window drives them. There is no shared memory here, and none of
/// these paths uses the DispatcherQueue, so the model gets none.
/// </summary>
public class AppModelTests : AppDataTest
{
    readonly List<string> _log = new();

    async Task<AppModel> RestoredModelAsync()
    {
        var model = new AppModel(null!);
        // The log is hooked before RestoreAsync, so the empty-log assertion in the callback test
        // also proves that restoring without a session logs nothing.
        model.LogEmitted += _log.Add;
        await model.RestoreAsync();
        return model;
    }

    static void SaveLocal(LookPresetId look, SubscriptionSummary? subscription)
    {
        // Starts from defaults and saves through SettingsStore, so RestoreAsync reads these values
        // back as the local settings.
        var settings = VcamControlSettings.Default();
        settings.LookPreset = look;
        settings.Subscription = subscription;
        SettingsStore.Save(settings);
    }

    [Fact]
    public async Task RestoreWithNoSessionLoadsLocalSettingsSignedOut()
    {
        SaveLocal(LookPresetId.Studio, null);
        var model = await RestoredModelAsync();
        Assert.Equal(AuthPhase.SignedOut, model.Phase);
        Assert.Equal(LookPresetId.Studio, model.Settings.LookPreset);
        Assert.Null(model.User);
    }

    [Fact]
    public async Task AuthCallbackIgnoresOtherLinksAndRejectsAnUnknownState()
    {
        var model = await RestoredModelAsync();

        // A link with another scheme, and one with the right scheme but another host, are both
        // ignored: no log line and no message.
        await model.HandleAuthCallbackAsync(new Uri("https://auth/?token=t&state=s"));
        await model.HandleAuthCallbackAsync(new Uri("taldadex://billing?token=t&state=s"));
        Assert.Empty(_log);
        Assert.Equal("", model.AuthMessage);

        // A missing state is logged exactly once.
        await model.HandleAuthCallbackAsync(new Uri("taldadex://auth?token=t"));
        Assert.Equal("Auth callback was missing token or state.", Assert.Single(_log));

        // A state that matches no pending login sets the auth message and leaves the phase
        // SignedOut.
        await model.HandleAuthCallbackAsync(new Uri("taldadex://auth?token=t&state=not-a-login"));
        Assert.StartsWith("Sign-in did not match a recent login attempt.", model.AuthMessage);
        Assert.Equal(AuthPhase.SignedOut, model.Phase);
    }

    [Fact]
    public async Task BeginSignInRecordsTheLoginAndCapturesIt()
    {
        // Analytics is set up first so the sign-in event gets written.
        AnalyticsService.Setup();
        var model = await RestoredModelAsync();
        model.BeginSignIn("apple");

        // BeginSignIn saves the provider and a non-empty state, which a later callback's state has
        // to match.
        var pending = JsonNode.Parse(File.ReadAllText(Path.Combine(SettingsStore.AppDataDir, "pending-auth.json")))!;
        Assert.Equal("apple", (string?)pending["Provider"]);
        Assert.False(string.IsNullOrEmpty((string?)pending["State"]));

        var installId = File.ReadAllText(Path.Combine(SettingsStore.AppDataDir, "Telemetry", "install-id.txt")).Trim();
        // Events are read from a JSON-lines file in the temp folder; exactly one sign_in_started
        // is expected.
        var events = File.ReadAllLines(Path.Combine(Path.GetTempPath(), "posthog-events.jsonl")).Select(l => JsonNode.Parse(l)!);
        var started = Assert.Single(events, e => (string?)e["event"] == "sign_in_started");
        Assert.Equal("apple", (string?)started["properties"]!["provider"]);
        Assert.Equal("windows", (string?)started["properties"]!["platform"]);
        // The install id from the telemetry folder is both an event property and the event's
        // distinct id.
        Assert.Equal(installId, (string?)started["properties"]!["install_id"]);
        Assert.Equal(installId, (string?)started["distinct_id"]);
    }

    [Fact]
    public async Task SignOutResetsTheLookButKeepsTheSubscription()
    {
        var subscription = new SubscriptionSummary(SubscriptionStatus.Active, "2030-01-01T00:00:00Z");
        SaveLocal(LookPresetId.Studio, subscription);
        var model = await RestoredModelAsync();

        model.SignOut();

        Assert.Equal(AuthPhase.SignedOut, model.Phase);
        Assert.Equal(VcamControlSettings.Default().LookPreset, model.Settings.LookPreset);
        // The subscription survives sign-out both in memory and in the saved settings, while the
        // look goes back to the default.
        Assert.Equal(subscription, model.Subscription);
        var saved = SettingsStore.Load();
        Assert.Equal(VcamControlSettings.Default().LookPreset, saved.LookPreset);
        Assert.Equal(subscription, saved.Subscription);
    }
}
