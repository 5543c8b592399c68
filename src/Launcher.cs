/*
 * Opens a URL through the shell, silently ignoring any failure to start it.
 */
using System.Diagnostics;

namespace CalneLio;

public static class Launcher
{
    public static void OpenUrl(string url)
    {
        try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); } catch { }
    }
}
