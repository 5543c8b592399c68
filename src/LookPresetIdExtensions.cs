/*
 * Converts look-preset ids to and from lowercase string keys; any id without its own arm,
 * including Custom, is written as "custom", and ParsePreset reads that back.
 */
namespace CalneLio;

public static class LookPresetIdExtensions {
    public static string Raw(this LookPresetId id) => id switch {
        LookPresetId.None => "none",
        LookPresetId.Natural => "natural",
        LookPresetId.Polished => "polished",
        LookPresetId.Studio => "studio",
        _ => "custom",
    };

    /// <summary>
    /// Unrecognised text, including differing case, yields the caller's fallback rather than
    /// throwing.
    /// </summary>
    public static LookPresetId ParsePreset(string raw, LookPresetId fallback) => raw switch {
        "none" => LookPresetId.None,
        "natural" => LookPresetId.Natural,
        "polished" => LookPresetId.Polished,
        "studio" => LookPresetId.Studio,
        "custom" => LookPresetId.Custom,
        _ => fallback,
    };
}
