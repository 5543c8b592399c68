/*
 * Declares the enums for filter controls, quality, tone, lens, subscription, billing and looks,
 * and the settings object that carries a camera's look and filter values, with copy and
 * product-normalizing helpers.
 */
using System.Text.Json.Serialization;

namespace CalneLio;

public enum FilterControlKey
{
    ClearSkin,
    EyeBags,
    Wrinkles,
    Teeth,
    EyeWhite,
    EyeSharp
}

public enum QualityPresetId
{
    None,
    Subtle,
    Balanced,
    Crisp
}

/// <summary>
/// AppModel writes the value as a uint into the shared settings block, so the order follows the
/// tone presets.
/// </summary>
public enum ToneId
{
    Natural,
    Warm,
    Soft,
    Studio,
    Window,
    Presenting
}

public enum PortraitLensPresetId
{
    None,
    Subtle,
    Balanced,
    Strong
}

public enum SubscriptionStatus
{
    Unknown,
    Trialing,
    Active,
    PastDue,
    Canceled,
    Incomplete
}

public enum BillingCycle
{
    Monthly,
    Annual
}

public enum LookPresetId
{
    None,
    Natural,
    Polished,
    Studio,
    Custom
}

/// <summary>
/// A new instance starts at schema 2 with the Polished look and a fresh FilterSettings; Default()
/// is simply new().
/// </summary>
public sealed class VcamControlSettings
{
    public int SchemaVersion = 2;
    public string? CameraId;
    public LookPresetId LookPreset = LookPresetId.Polished;
    public FilterSettings Filter = new();
    public string? UpdatedAt;
    public SubscriptionSummary? Subscription;

    public static VcamControlSettings Default() => new();

    /// <summary>
    /// Filter is copied through its own Clone, while the other fields, Subscription included, are
    /// assigned directly.
    /// </summary>
    public VcamControlSettings Clone() => new()
    {
        SchemaVersion = SchemaVersion,
        CameraId = CameraId,
        LookPreset = LookPreset,
        Filter = Filter.Clone(),
        UpdatedAt = UpdatedAt,
        Subscription = Subscription
    };

    /// <summary>Strip debug-only mask toggles and pin schema v2 for publish.</summary>
    public VcamControlSettings NormalizedForProduct()
    {
        // Works on a clone, so the instance it is called on keeps its debug values; Gain is also
        // reset to 1 here.
        var normalized = Clone();
        normalized.SchemaVersion = 2;
        normalized.Filter.Gain = 1f;
        normalized.Filter.MaskBypass = false;
        normalized.Filter.DebugMode = "off";
        return normalized;
    }
}
