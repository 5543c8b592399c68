/*
 * Decides whether a staged update may be installed and then launches it. UpdateService reads a
 * JSON status file under the common application data folder, compares its version with the
 * installer's uninstall registry entry, and tracks a last-check stamp in the user's registry.
 * SharedControlReader checks a camera heartbeat in shared memory. UpdateLauncher chains these: a
 * ready status, an idle camera, then an elevated run of the service executable.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace CalneLio;

/// <summary>One line of the service's atomic-replace status contract.</summary>
public sealed record UpdateStatus(string? State, string? AvailableVersion, string? NotesUrl, string? Error);

/// <summary>Read-only view of the machine-wide update status and once-a-day check cadence.</summary>
public static class UpdateService
{
    private const string ConfigKey = @"Software\TaldaDex";   // HKCU
    private const string LastCheckValue = "UpdateLastCheckUtc";
    private const string UninstallKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{B8F4B2B1-9C3A-4D6E-A1F2-3C7E9D210A55}_is1";
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(20);

    public static string StatusPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TaldaDex", "Updates", "status.json");

    public static UpdateStatus? ReadStatus()
    {
        try
        {
            // Any read or parse failure, a non-object root, or a field that is not a string
            // returns null; absent fields become null members.
            var o = JsonNode.Parse(File.ReadAllText(StatusPath)) as JsonObject;
            if (o is null) return null;
            return new UpdateStatus(o["state"]?.GetValue<string>(), o["availableVersion"]?.GetValue<string>(),
                o["notesUrl"]?.GetValue<string>(), o["error"]?.GetValue<string>());
        }
        catch { return null; }
    }

    public static Version? InstalledVersion()
    {
        try
        {
            // Opens the 64-bit registry view explicitly; a missing key, or a DisplayVersion that
            // Version cannot parse, gives null.
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = root.OpenSubKey(UninstallKeyPath);
            return Version.TryParse(key?.GetValue("DisplayVersion") as string, out var v) ? v : null;
        }
        catch { return null; }
    }

    /// <summary>True only when the staged package version is strictly newer than the installed one.</summary>
    public static bool IsUpdateReady(UpdateStatus? status)
    {
        if (status?.State != "staged") return false;
        var installed = InstalledVersion();
        // Example: staged 1.4.0 against installed 1.3.2 is ready; equal versions, or no installed
        // version, are not.
        return installed is not null && Version.TryParse(status.AvailableVersion, out var staged) && staged > installed;
    }

    /// <summary>Installed version, else the executable's ProductVersion trimmed at the first '+'.</summary>
    public static string DisplayVersion()
    {
        var v = InstalledVersion();
        if (v is not null) return v.ToString();
        try
        {
            var pv = FileVersionInfo.GetVersionInfo(Environment.ProcessPath!).ProductVersion;
            if (!string.IsNullOrEmpty(pv))
            {
                var plus = pv.IndexOf('+');
                // Drops build metadata, so 1.2.3+abc becomes 1.2.3; a '+' at index 0 keeps the
                // whole string.
                return plus > 0 ? pv[..plus] : pv;
            }
        }
        catch { }
        return "dev";
    }

    /// <summary>True when no check has been stamped yet or the last one is older than 20 h.</summary>
    public static bool ShouldCheckNow()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(ConfigKey);
            var stamp = key?.GetValue(LastCheckValue) as string;
            // Reads the round-trip stamp written by MarkChecked; a missing or unparseable stamp,
            // or any registry error, means check now. A stamp later than now gives a negative gap
            // and also suppresses the check.
            if (stamp is not null
                && DateTimeOffset.TryParse(stamp, null, DateTimeStyles.RoundtripKind, out var last)
                && DateTimeOffset.UtcNow - last < CheckInterval)
                return false;
        }
        catch { }
        return true;
    }

    public static void MarkChecked()
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(ConfigKey);
            // Failures are ignored, so ShouldCheckNow keeps returning true until a stamp is
            // stored.
            key.SetValue(LastCheckValue, DateTimeOffset.UtcNow.ToString("o"), RegistryValueKind.String);
        }
        catch { }
    }
}

/// <summary>ABI-v2 reader for the camera control mapping: live when either timestamp is fresh.</summary>
public static class SharedControlReader
{
    private const uint Magic = 0x43435643, Version = 2;
    private const ulong FreshMs = 3000;

    public static bool IsCameraLive()
    {
        foreach (var name in new[] { "Global\\TaldaDexVcamControl.v2", "Local\\TaldaDexVcamControl.v2" })
        {
            try
            {
                using var map = System.IO.MemoryMappedFiles.MemoryMappedFile.OpenExisting(
                    name, System.IO.MemoryMappedFiles.MemoryMappedFileRights.Read);
                using var acc = map.CreateViewAccessor(0, 80, System.IO.MemoryMappedFiles.MemoryMappedFileAccess.Read);
                // A header mismatch or a failure to open moves on to the next mapping name; the
                // mapping is reopened and disposed on each call.
                if (acc.ReadUInt32(0) != Magic || acc.ReadUInt32(4) != Version) continue;
                // The newer of the two stamps at offsets 16 and 24 counts; it must be nonzero, not
                // ahead of the tick count, and at most 3000 ms old.
                ulong ts = Math.Max(acc.ReadUInt64(16), acc.ReadUInt64(24));
                var now = (ulong)Environment.TickCount64;
                if (ts != 0 && now >= ts && now - ts <= FreshMs) return true;
            }
            catch { }
        }
        return false;
    }
}

/// <summary>Runs the service's elevated update-apply when a staged update is ready and the camera is idle.</summary>
public static class UpdateLauncher
{
    public static bool TryLaunchPendingUpdate()
    {
        try
        {
            if (!UpdateService.IsUpdateReady(UpdateService.ReadStatus())) return false;
            // Checked after readiness, so the apply is skipped while the camera heartbeat is
            // fresh.
            if (SharedControlReader.IsCameraLive()) return false;
            var serviceExe = FindServiceExe();
            if (serviceExe is null) return false;
            // Shell execute with the runas verb requests elevation; a declined prompt surfaces as
            // an exception and returns false through the catch.
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = serviceExe, Arguments = "update-apply --interactive --src studio",
                UseShellExecute = true, Verb = "runas",
            });
            if (process is null) return false;
            // Blocks the calling thread until the elevated process exits; only exit code 0 counts
            // as success.
            process.WaitForExit();
            return process.ExitCode == 0;   // cancelled UAC / failed install
        }
        catch { return false; }
    }

    // Looks in the parent of the app's directory, then in the app's directory itself.
    private static string? FindServiceExe()
    {
        // Trimming the trailing separator makes GetDirectoryName return the real parent, so
        // X:\a\b\ becomes X:\a\b with parent X:\a.
        var baseDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        foreach (var parent in new[] { Path.GetDirectoryName(baseDir), baseDir })
        {
            if (parent is null) continue;
            var candidate = Path.Combine(parent, "taldadex_windows_vcam_service.exe");
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }
}
