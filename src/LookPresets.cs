/*
 * Defines the retouch looks a user can pick as a fixed list of presets, each pairing an id and
 * display text with per-control strengths, plus a separate Custom look and the plan benefit lines.
 * Look resolves an id by scanning that list in order and falls back to Custom.
 */
using System.Collections.Generic;

namespace CalneLio;

/// <summary>
/// Values is null when a look sets no strengths, as for None and Custom; otherwise it maps filter
/// controls to strengths, which lie between 0 and 1 in every listed preset.
/// </summary>
public sealed record LookPreset(
    LookPresetId Id,
    string Label,
    string Detail,
    IReadOnlyDictionary<FilterControlKey, float>? Values);

public static class TaldaDexLook
{
    /// <summary>
    /// Custom is kept out of this list and lives in its own field. Each preset with values sets all
    /// six FilterControlKey members; Studio maxes skin and wrinkle smoothing but sets EyeBags to 0.
    /// </summary>
    public static readonly IReadOnlyList<LookPreset> Presets = new LookPreset[]
    {
        new LookPreset(
            LookPresetId.None,
            "None",
            "No retouching — your camera, untouched.",
            null),

        new LookPreset(
            LookPresetId.Natural,
            "Natural",
            "Light skin smoothing with subtle teeth and eye polish.",
            new Dictionary<FilterControlKey, float>
            {
                [FilterControlKey.ClearSkin] = 0.45f,
                [FilterControlKey.EyeBags] = 0.15f,
                [FilterControlKey.Wrinkles] = 0.35f,
                [FilterControlKey.Teeth] = 0.20f,
                [FilterControlKey.EyeWhite] = 0.10f,
                [FilterControlKey.EyeSharp] = 0.12f
            }),

        new LookPreset(
            LookPresetId.Polished,
            "Polished",
            "Balanced retouching for daily calls and recordings.",
            new Dictionary<FilterControlKey, float>
            {
                [FilterControlKey.ClearSkin] = 0.75f,
                [FilterControlKey.EyeBags] = 0.25f,
                [FilterControlKey.Wrinkles] = 0.65f,
                [FilterControlKey.Teeth] = 0.45f,
                [FilterControlKey.EyeWhite] = 0.22f,
                [FilterControlKey.EyeSharp] = 0.25f
            }),

        new LookPreset(
            LookPresetId.Studio,
            "Studio",
            "Presentation-ready polish that still reads natural.",
            new Dictionary<FilterControlKey, float>
            {
                [FilterControlKey.ClearSkin] = 1.00f,
                [FilterControlKey.EyeBags] = 0.00f,
                [FilterControlKey.Wrinkles] = 1.00f,
                [FilterControlKey.Teeth] = 0.80f,
                [FilterControlKey.EyeWhite] = 0.30f,
                [FilterControlKey.EyeSharp] = 0.35f
            })
    };

    public static readonly LookPreset Custom = new(
        LookPresetId.Custom,
        "Custom",
        "Your fine-tuned settings, saved as a custom look.",
        null);

    public static readonly string[] PlanBenefits =
    {
        "Real-time AI retouch in every video app",
        "Skin, teeth, and eye refinement",
        "All looks and fine-tuning controls",
        "Cancel anytime"
    };

    /// <summary>
    /// Returns the first preset whose Id matches. Custom is not in Presets, so
    /// Look(LookPresetId.Custom) and any id without a listed preset both fall through to the Custom
    /// field.
    /// </summary>
    public static LookPreset Look(LookPresetId id)
    {
        foreach (var item in Presets)
        {
            if (item.Id == id) return item;
        }

        return Custom;
    }
}
