namespace CalneLio;

/// <summary>
/// A call app the **Test a call app** sidebar can open, with the steps
/// that take the user straight to checking their video. Every option opens
/// local video settings or an empty, private room, never a live call with
/// other people.
/// </summary>
public sealed record CallTestApp(string Name, string LaunchUri, string[] Steps, string PrivacyNote)
{
    /// <summary>
    /// The Steps text names the camera as “TaldaDex”, so it has to match the name the virtual
    /// camera shows in each app.
    /// </summary>
    public static readonly CallTestApp Zoom = new(
        "Zoom",
        "zoommtg://zoom.us",
        new[] { "Zoom opens (sign in if it asks).", "Open Settings → Video.", "Choose “TaldaDex” as the camera." },
        "This only opens Zoom's video settings — no meeting is started and nobody can see you.");

    public static readonly CallTestApp Teams = new(
        "Microsoft Teams",
        "msteams:",
        new[] { "Teams opens (sign in if it asks).", "Open Settings → Devices → Camera.", "Choose “TaldaDex” as the camera." },
        "This only opens Teams' device settings — no call is started and nobody can see you.");

    /// <summary>
    /// Unlike the others this opens in the browser and creates an empty Meet room rather than
    /// opening a settings page.
    /// </summary>
    public static readonly CallTestApp Meet = new(
        "Google Meet",
        "https://meet.google.com/new",
        new[] { "Your browser opens a new, empty Meet room.", "Click the camera menu in the preview.", "Choose “TaldaDex” as the camera." },
        "Meet creates a private empty meeting — only you are in it and nobody else can join without the link.");
}
