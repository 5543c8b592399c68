/*
 * Defines the fixed preset tables for sharpening, portrait lens and color tone, with string-key
 * conversions, plus the mutable bundle of per-feature filter strengths. The extension methods
 * translate between enum ids, stored string keys and numeric strengths. The list classes feed UI
 * selectors, and their lookups fall back to the first, neutral entry. FilterSettings holds the
 * live values and exposes them by FilterControlKey so controls can read and write any slider
 * through one key.
 */
namespace CalneLio;

/// <summary>Sharpen amount per quality preset.</summary>
public static class QualityPresetIdExtensions {
    /// <summary>
    /// Any id without its own arm, including None, gives 0, meaning no sharpening.
    /// </summary>
    public static float Sharpen(this QualityPresetId id) => id switch {
        QualityPresetId.Subtle => 0.30f,
        QualityPresetId.Balanced => 0.60f,
        QualityPresetId.Crisp => 1.00f,
        _ => 0f,
    };

    /// <summary>
    /// None falls through to "none", so Raw and ParseQuality round-trip every listed id.
    /// </summary>
    public static string Raw(this QualityPresetId id) => id switch {
        QualityPresetId.Subtle => "subtle",
        QualityPresetId.Balanced => "balanced",
        QualityPresetId.Crisp => "crisp",
        _ => "none",
    };

    public static QualityPresetId ParseQuality(string raw, QualityPresetId fallback) => raw switch {
        "none" => QualityPresetId.None,
        "subtle" => QualityPresetId.Subtle,
        "balanced" => QualityPresetId.Balanced,
        "crisp" => QualityPresetId.Crisp,
        _ => fallback,
    };
}

/// <summary>A named sharpening level shown in the face-panel selector.</summary>
public sealed record SharpenPreset(QualityPresetId Id, string Label, string Detail);

public static class TaldaDexSharpen {
    public static readonly IReadOnlyList<SharpenPreset> Presets = [
        new(QualityPresetId.None, "Off", "No extra sharpening — your camera's native detail."),
        new(QualityPresetId.Subtle, "Light", "A gentle lift in detail that stays invisible."),
        new(QualityPresetId.Balanced, "Medium", "Crisper detail for most cameras and lighting."),
        new(QualityPresetId.Crisp, "Strong", "Maximum crispness — best for soft or heavily compressed cameras."),
    ];

    /// <summary>
    /// Linear scan; an id missing from the list returns Presets[0], the "Off" entry.
    /// </summary>
    public static SharpenPreset Preset(QualityPresetId id) {
        foreach (var p in Presets) {
            if (p.Id == id) return p;
        }
        return Presets[0];
    }
}

public sealed record PortraitLensPreset(PortraitLensPresetId Id, string Label, float Strength);

public static class TaldaDexPortraitLens {
    public static readonly IReadOnlyList<PortraitLensPreset> Presets = [
        new(PortraitLensPresetId.None, "Off", 0f),
        new(PortraitLensPresetId.Subtle, "Light", 0.30f),
        new(PortraitLensPresetId.Balanced, "Medium", 0.55f),
        new(PortraitLensPresetId.Strong, "Strong", 1.00f),
    ];

    public static PortraitLensPreset Preset(PortraitLensPresetId id) {
        foreach (var p in Presets) {
            if (p.Id == id) return p;
        }
        return Presets[0];
    }

    /// <summary>
    /// Picks the preset whose Strength is closest; because the comparison is strict, a tie keeps
    /// the earlier entry. Example: 0.8 is 0.25 from Medium and 0.2 from Strong, so Strong wins; 0.1
    /// stays on Off.
    /// </summary>
    public static PortraitLensPreset Nearest(float strength) {
        var best = Presets[0];
        foreach (var p in Presets) {
            if (Math.Abs(p.Strength - strength) < Math.Abs(best.Strength - strength)) best = p;
        }
        return best;
    }
}

public static class ToneIdExtensions {
    /// <summary>
    /// Natural and any unlisted id share the default arm and produce "natural".
    /// </summary>
    public static string Raw(this ToneId id) => id switch {
        ToneId.Warm => "warm",
        ToneId.Soft => "soft",
        ToneId.Studio => "studio",
        ToneId.Window => "window",
        ToneId.Presenting => "presenting",
        _ => "natural",
    };

    public static ToneId ParseTone(string raw, ToneId fallback) => raw switch {
        "natural" => ToneId.Natural,
        "warm" => ToneId.Warm,
        "soft" => ToneId.Soft,
        "studio" => ToneId.Studio,
        "window" => ToneId.Window,
        "presenting" => ToneId.Presenting,
        _ => fallback,
    };
}

/// <summary>A named color grade for the face-panel selector.</summary>
public sealed record TonePreset(ToneId Id, string Label, string Detail);

public static class TaldaDexTone {
    /// <summary>
    /// Window is shown to users as "Fresh"; only the label differs from the id name.
    /// </summary>
    public static readonly IReadOnlyList<TonePreset> Presets = [
        new(ToneId.Natural, "Natural", "True-to-life color — you, without a filter."),
        new(ToneId.Warm, "Warm", "Adds gentle warmth to cool or neutral lighting."),
        new(ToneId.Soft, "Soft", "Softens contrast and color for a gentler, more relaxed look."),
        new(ToneId.Studio, "Studio", "Adds clean, neutral contrast for a polished image."),
        new(ToneId.Window, "Fresh", "A lighter, subtly cooler grade for a fresh, open look."),
        new(ToneId.Presenting, "Presenting", "Adds stronger contrast and color for smaller video tiles."),
    ];

    /// <summary>
    /// An unknown id returns the first entry, Natural.
    /// </summary>
    public static TonePreset Tone(ToneId id) {
        foreach (var p in Presets) {
            if (p.Id == id) return p;
        }
        return Presets[0];
    }
}

public static class FilterControlKeyExtensions {
    /// <summary>
    /// EyeSharp has no arm of its own and is labelled by the default "Eye detail".
    /// </summary>
    public static string Label(this FilterControlKey key) => key switch {
        FilterControlKey.ClearSkin => "Skin smoothing",
        FilterControlKey.EyeBags => "Under-eye softness",
        FilterControlKey.Wrinkles => "Lines",
        FilterControlKey.Teeth => "Smile brightness",
        FilterControlKey.EyeWhite => "Eye brightness",
        _ => "Eye detail",
    };
}

/// <summary>
/// Public mutable fields with starting values; the six face-feature strengths are addressed
/// generically through Value and SetValue.
/// </summary>
public sealed class FilterSettings {
    public float ClearSkin = 0.75f;
    public float EyeBags = 0.25f;
    public float Wrinkles = 0.65f;
    public float Teeth = 0.45f;
    public float EyeWhite = 0.22f;
    public float EyeSharp = 0.25f;
    public float Gain = 1f;
    public string DebugMode = "off";
    public bool Enabled = true;
    public float PerspectiveStrength = SettingsStore.DefaultPerspectiveStrength;
    public bool MaskBypass;
    public QualityPresetId Quality;
    public ToneId Tone;

    /// <summary>Sharpen derived from <see cref="Quality"/>.</summary>
    public float EffectiveSharpen => Quality.Sharpen();

    /// <summary>
    /// Every field is a value type or an immutable string, so this shallow copy is fully
    /// independent of the original.
    /// </summary>
    public FilterSettings Clone() => (FilterSettings)MemberwiseClone();

    /// <summary>
    /// Keys without an arm, including EyeSharp, read EyeSharp.
    /// </summary>
    public float Value(FilterControlKey key) => key switch {
        FilterControlKey.ClearSkin => ClearSkin,
        FilterControlKey.EyeBags => EyeBags,
        FilterControlKey.Wrinkles => Wrinkles,
        FilterControlKey.Teeth => Teeth,
        FilterControlKey.EyeWhite => EyeWhite,
        _ => EyeSharp,
    };

    /// <summary>
    /// Unlike Value, a key not listed here is ignored and nothing is written.
    /// </summary>
    public void SetValue(FilterControlKey key, float value) {
        switch (key) {
            case FilterControlKey.ClearSkin: ClearSkin = value; break;
            case FilterControlKey.EyeBags: EyeBags = value; break;
            case FilterControlKey.Wrinkles: Wrinkles = value; break;
            case FilterControlKey.Teeth: Teeth = value; break;
            case FilterControlKey.EyeWhite: EyeWhite = value; break;
            case FilterControlKey.EyeSharp: EyeSharp = value; break;
        }
    }
}
