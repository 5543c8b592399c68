/*
 * Loads and saves the virtual-camera control settings as indented JSON in a config file under the
 * roaming application-data folder. Load sends the parsed file through Sanitize, which rebuilds
 * every field with type checks, range clamps and defaults; a missing file, unreadable file or
 * malformed JSON gives defaults instead of an exception. Save normalizes the settings with
 * NormalizedForProduct, stamps UpdatedAt on both the result and the caller's object, serializes
 * with ToJson and swaps the file in through a temporary copy. ToJson writes the schema-2 layout
 * that Sanitize reads back: source, lookPreset, filter, updatedAt and an optional subscription
 * object.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CalneLio;

public static class SettingsStore
{
    /// <summary>
    /// Also the initial PerspectiveStrength of a new RetouchSettings.
    /// </summary>
    public const float DefaultPerspectiveStrength = 0.55f;

    public static string AppDataDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TaldaDex");

    public static string ConfigPath => Path.Combine(AppDataDir, "config.json");

    public static VcamControlSettings Load()
    {
        // The catch covers both file IO errors and the exception JsonNode.Parse throws on bad
        // JSON, so Load never throws.
        try
        {
            // A first run with no config file gets defaults without touching the disk.
            if (!File.Exists(ConfigPath)) return VcamControlSettings.Default();
            return Sanitize(JsonNode.Parse(File.ReadAllText(ConfigPath)));
        }
        catch { return VcamControlSettings.Default(); }
    }

    public static void Save(VcamControlSettings settings)
    {
        // The normalized value is what gets written; only its UpdatedAt is copied back into the
        // caller's object, so the caller sees the timestamp that was persisted.
        var s = settings.NormalizedForProduct();
        // UTC to the second with a literal Z, formatted with the invariant culture so the
        // machine's culture cannot change the digits or separators.
        s.UpdatedAt = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        settings.UpdatedAt = s.UpdatedAt;
        Directory.CreateDirectory(AppDataDir);
        var json = ToJson(s).ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        // The JSON goes to a .tmp file first and is then moved over config.json, so an interrupted
        // write leaves the previous config in place rather than a partial file; a leftover .tmp is
        // overwritten on the next save.
        var tmp = ConfigPath + ".tmp";
        File.WriteAllText(tmp, json);
        File.Move(tmp, ConfigPath, overwrite: true);
    }

    public static JsonObject ToJson(VcamControlSettings s)
    {
        // Floats pass through Round, so they are stored to two decimals, e.g. 0.5549 becomes 0.55.
        var o = new JsonObject
        {
            ["schemaVersion"] = 2,
            ["source"] = new JsonObject { ["cameraId"] = s.CameraId },
            ["lookPreset"] = s.LookPreset.Raw(),
            ["filter"] = new JsonObject
            {
                ["enabled"] = s.Filter.Enabled,
                ["clearSkin"] = Round(s.Filter.ClearSkin),
                ["eyeBags"] = Round(s.Filter.EyeBags),
                ["wrinkles"] = Round(s.Filter.Wrinkles),
                ["teeth"] = Round(s.Filter.Teeth),
                ["eyeWhite"] = Round(s.Filter.EyeWhite),
                ["eyeSharp"] = Round(s.Filter.EyeSharp),
                ["gain"] = Round(s.Filter.Gain),
                ["maskBypass"] = s.Filter.MaskBypass,
                ["debugMode"] = s.Filter.DebugMode,
                ["quality"] = s.Filter.Quality.Raw(),
                ["tone"] = s.Filter.Tone.Raw(),
                ["perspectiveStrength"] = Round(s.Filter.PerspectiveStrength),
            },
            ["updatedAt"] = s.UpdatedAt,
        };
        // The subscription key appears only when a summary exists; Sanitize maps its absence back
        // to null.
        if (s.Subscription is { } sub)
            o["subscription"] = new JsonObject
            {
                ["status"] = sub.Status.Raw(),
                ["accessEndsAt"] = sub.AccessEndsAt,
            };
        return o;
    }

    public static VcamControlSettings Sanitize(JsonNode node)
    {
        var fallback = VcamControlSettings.Default();
        // Any root that is not an object, such as an array or a number, yields all defaults.
        if (node is not JsonObject root) return fallback;
        var source = root["source"] as JsonObject;
        var filter = root["filter"] as JsonObject;
        // Enabled and the preset are kept consistent: a disabled filter forces LookPreset to None,
        // and an enabled filter whose preset parses to None becomes disabled.
        var enabled = AsBool(filter?["enabled"], fallback.Filter.Enabled);
        var preset = LookPresetIdExtensions.ParsePreset(AsString(root["lookPreset"]), fallback.LookPreset);
        if (!enabled) preset = LookPresetId.None;
        else if (preset == LookPresetId.None) enabled = false;

        return new VcamControlSettings
        {
            SchemaVersion = 2,
            CameraId = NonEmptyString(source?["cameraId"]),
            LookPreset = preset,
            Filter = new FilterSettings
            {
                Enabled = enabled,
                ClearSkin = ClampedFloat(filter?["clearSkin"], 0f, 1f, fallback.Filter.ClearSkin),
                EyeBags = ClampedFloat(filter?["eyeBags"], 0f, 1f, fallback.Filter.EyeBags),
                Wrinkles = ClampedFloat(filter?["wrinkles"], 0f, 1f, fallback.Filter.Wrinkles),
                Teeth = ClampedFloat(filter?["teeth"], 0f, 1f, fallback.Filter.Teeth),
                EyeWhite = ClampedFloat(filter?["eyeWhite"], 0f, 1f, fallback.Filter.EyeWhite),
                EyeSharp = ClampedFloat(filter?["eyeSharp"], 0f, 1f, fallback.Filter.EyeSharp),
                Gain = ClampedFloat(filter?["gain"], 0f, 2f, fallback.Filter.Gain),
                MaskBypass = AsBool(filter?["maskBypass"], fallback.Filter.MaskBypass),
                DebugMode = AsString(filter?["debugMode"]) == "montage" ? "montage" : "off",
                Quality = ParseQuality(filter),
                Tone = ToneIdExtensions.ParseTone(AsString(filter?["tone"]), fallback.Filter.Tone),
                PerspectiveStrength = ClampedFloat(filter?["perspectiveStrength"], 0f, 1f,
                    fallback.Filter.PerspectiveStrength),
            },
            UpdatedAt = AsString(root["updatedAt"]),
            Subscription = ParseSubscription(root["subscription"]),
        };
    }

    /// <summary>
    /// An explicit quality string wins, and one that fails to parse gives None. Without it, older
    /// fields decide: a positive sharpen or a true denoiseEnabled or enhanceEnabled maps to
    /// Balanced, otherwise None.
    /// </summary>
    private static QualityPresetId ParseQuality(JsonObject filter)
    {
        var explicitQuality = AsString(filter?["quality"]);
        if (explicitQuality is not null)
            return QualityPresetIdExtensions.ParseQuality(explicitQuality, QualityPresetId.None);
        var legacy = ClampedFloat(filter?["sharpen"], 0f, 1f, 0f) > 0f
            || AsBool(filter?["denoiseEnabled"], false)
            || AsBool(filter?["enhanceEnabled"], false);
        return legacy ? QualityPresetId.Balanced : QualityPresetId.None;
    }

    private static SubscriptionSummary? ParseSubscription(JsonNode node)
    {
        if (node is not JsonObject o) return null;
        return new SubscriptionSummary(
            SubscriptionStatusExtensions.ParseStatus(AsString(o["status"])),
            AsString(o["accessEndsAt"]));
    }

    /// <summary>
    /// Only JSON strings count; a number such as 5 gives null, not "5".
    /// </summary>
    private static string? AsString(JsonNode node)
        => node is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    private static string? NonEmptyString(JsonNode node)
    {
        var s = AsString(node);
        return string.IsNullOrWhiteSpace(s) ? null : s;
    }

    /// <summary>
    /// Only JSON true or false count; the string "true" gives the fallback.
    /// </summary>
    private static bool AsBool(JsonNode node, bool fallback)
        => node is JsonValue v && v.TryGetValue<bool>(out var b) ? b : fallback;

    /// <summary>
    /// Takes JSON numbers read as double or int; strings, NaN and infinities give the fallback, and
    /// anything else is clamped, e.g. 1.7 with range 0 to 1 becomes 1.
    /// </summary>
    private static float ClampedFloat(JsonNode node, float min, float max, float fallback)
    {
        if (node is not JsonValue v) return fallback;
        double d;
        if (v.TryGetValue<double>(out var dv)) d = dv;
        else if (v.TryGetValue<int>(out var iv)) d = iv;
        else return fallback;
        if (double.IsNaN(d) || double.IsInfinity(d)) return fallback;
        return Math.Clamp((float)d, min, max);
    }

    private static double Round(float value) => Math.Round(value, 2);
}
