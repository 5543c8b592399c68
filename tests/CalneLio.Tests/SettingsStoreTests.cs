/*
 * Tests SettingsStore's save-and-load round trip and Sanitize, which turns any JSON node into
 * settings. Sanitize clamps numbers, replaces bad values with defaults, keeps the enabled flag and
 * the None preset in step, and derives quality from older sharpen or denoise fields. It reads the
 * subscription block only when that block is an object.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace CalneLio.Tests;

public class SettingsStoreTests : AppDataTest
{
    [Fact]
    public void SaveThenLoadKeepsTheNormalizedSettingsAndStampsTheCaller()
    {
        var settings = VcamControlSettings.Default();
        settings.CameraId = "cam-1";
        settings.LookPreset = LookPresetId.Studio;
        settings.Filter.ClearSkin = 0.3f;
        settings.Filter.Quality = QualityPresetId.Crisp;
        settings.Filter.Tone = ToneId.Window;
        // These debug values are set only so the test can see that they are dropped on save.
        settings.Filter.Gain = 1.7f;
        settings.Filter.MaskBypass = true;
        settings.Filter.DebugMode = "montage";
        settings.Subscription = new SubscriptionSummary(SubscriptionStatus.Trialing, "2030-01-01T00:00:00Z");

        SettingsStore.Save(settings);
        var loaded = SettingsStore.Load();

        // Save stamps UpdatedAt on the instance passed in, as UTC with whole seconds and a
        // trailing Z.
        Assert.Matches(@"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\dZ$", settings.UpdatedAt);
        Assert.Equal(settings.UpdatedAt, loaded.UpdatedAt);
        Assert.Equal("cam-1", loaded.CameraId);
        Assert.Equal(LookPresetId.Studio, loaded.LookPreset);
        Assert.Equal(0.3f, loaded.Filter.ClearSkin);
        Assert.Equal(QualityPresetId.Crisp, loaded.Filter.Quality);
        Assert.Equal(ToneId.Window, loaded.Filter.Tone);
        // Debug-only values are not written.
        Assert.Equal(1f, loaded.Filter.Gain);
        Assert.False(loaded.Filter.MaskBypass);
        Assert.Equal("off", loaded.Filter.DebugMode);
        Assert.Equal(settings.Subscription, loaded.Subscription);
    }

    /// <summary>
    /// Parses the JSON and sanitises it directly, without touching the settings file.
    /// </summary>
    static VcamControlSettings Sanitize(string json) => SettingsStore.Sanitize(JsonNode.Parse(json)!);

    [Fact]
    public void DisabledAndPresetNoneForceEachOther()
    {
        // A disabled filter forces the None preset, and the None preset forces the filter off.
        var disabled = Sanitize("""{"lookPreset":"studio","filter":{"enabled":false}}""");
        Assert.Equal(LookPresetId.None, disabled.LookPreset);

        var none = Sanitize("""{"lookPreset":"none","filter":{"enabled":true}}""");
        Assert.False(none.Filter.Enabled);
    }

    [Fact]
    public void ValuesAreClampedAndBadOnesTakeTheDefault()
    {
        // clearSkin 3 is clamped to 1 and eyeBags −0.5 to 0. Gain 9.5 is clamped to 2, so gain's
        // range is wider. A string teeth value takes the default, and a blank camera id becomes
        // null.
        var s = Sanitize("""{"filter":{"clearSkin":3,"eyeBags":-0.5,"gain":9.5,"teeth":"high"},"source":{"cameraId":"  "}}""");
        Assert.Equal(1f, s.Filter.ClearSkin);
        Assert.Equal(0f, s.Filter.EyeBags);
        Assert.Equal(2f, s.Filter.Gain);
        Assert.Equal(VcamControlSettings.Default().Filter.Teeth, s.Filter.Teeth);
        Assert.Null(s.CameraId);
        // A root that is not an object yields plain defaults.
        Assert.Equal(VcamControlSettings.Default().LookPreset, Sanitize("[1,2]").LookPreset);
    }

    [Fact]
    public void QualityComesFromLegacySharpenOrFallsBackToNone()
    {
        // Any positive legacy sharpen, or denoise turned on, maps to Balanced; a sharpen of 0
        // gives None.
        Assert.Equal(QualityPresetId.Balanced, Sanitize("""{"filter":{"sharpen":0.3}}""").Filter.Quality);
        Assert.Equal(QualityPresetId.Balanced, Sanitize("""{"filter":{"denoiseEnabled":true}}""").Filter.Quality);
        Assert.Equal(QualityPresetId.None, Sanitize("""{"filter":{"sharpen":0}}""").Filter.Quality);
        // An explicit but unknown quality wins over the legacy fields.
        Assert.Equal(QualityPresetId.None, Sanitize("""{"filter":{"quality":"ultra","sharpen":0.8}}""").Filter.Quality);
    }

    [Fact]
    public void DebugModeKeepsOnlyMontage()
    {
        Assert.Equal("montage", Sanitize("""{"filter":{"debugMode":"montage"}}""").Filter.DebugMode);
        // Any debug mode other than montage is reset to off.
        Assert.Equal("off", Sanitize("""{"filter":{"debugMode":"masks"}}""").Filter.DebugMode);
    }

    [Fact]
    public void SubscriptionBlockIsReadWhenPresent()
    {
        var s = Sanitize("""{"subscription":{"status":"past_due","accessEndsAt":"2030-05-01T00:00:00Z"}}""");
        Assert.Equal(new SubscriptionSummary(SubscriptionStatus.PastDue, "2030-05-01T00:00:00Z"), s.Subscription);
        // Status names are matched case-sensitively: an unknown one gives Unknown but keeps the
        // block.
        Assert.Equal(SubscriptionStatus.Unknown, Sanitize("""{"subscription":{"status":"PAUSED"}}""").Subscription!.Status);
        // A subscription value that is not an object is dropped to null.
        Assert.Null(Sanitize("""{"subscription":"active"}""").Subscription);
    }
}
