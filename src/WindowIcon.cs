/*
 * Sets a window's title-bar, taskbar and alt-tab icon from an .ico file beside the app, and does
 * nothing if that file is missing.
 */
using System;
using System.IO;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;

namespace CalneLio;

/// <summary>Sets the window icon from the app's Assets folder.</summary>
static class WindowIcon
{
    private const string IconPath = @"Assets\TaldaDex.ico";

    /// <summary>Taskbar/alt-tab/window icon.</summary>
    public static void ApplyTo(Window window)
    {
        // Resolves the native handle to a window id and then to its AppWindow; any interop failure
        // leaves the default icon.
        try { ApplyTo(AppWindow.GetFromWindowId(Microsoft.UI.Win32Interop.GetWindowIdFromWindow(WinRT.Interop.WindowNative.GetWindowHandle(window)))); }
        catch { }
    }

    public static void ApplyTo(AppWindow appWindow)
    {
        var icon = Path.Combine(AppContext.BaseDirectory, IconPath);
        if (File.Exists(icon)) appWindow.SetIcon(icon);
    }
}
