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
        // Resolves the WinUI window to its AppWindow through its HWND. Failures are swallowed so
        // the window still opens without an icon.
        try { ApplyTo(AppWindow.GetFromWindowId(Microsoft.UI.Win32Interop.GetWindowIdFromWindow(WinRT.Interop.WindowNative.GetWindowHandle(window)))); }
        catch { }
    }

    public static void ApplyTo(AppWindow appWindow)
    {
        var icon = Path.Combine(AppContext.BaseDirectory, IconPath);
        // A missing icon file is skipped silently, leaving the default icon.
        if (File.Exists(icon)) appWindow.SetIcon(icon);
    }
}

/// <summary>
/// What App.xaml would have generated: the WinUI control styles, and type info for XAML
/// lookups from the controls' own metadata.
/// </summary>
public partial class App : Microsoft.UI.Xaml.Markup.IXamlMetadataProvider
{
    Microsoft.UI.Xaml.XamlTypeInfo.XamlControlsXamlMetaDataProvider? _metadata;

    // Created on first use, once the Application object exists.
    Microsoft.UI.Xaml.XamlTypeInfo.XamlControlsXamlMetaDataProvider Metadata => _metadata ??= new();

    void InitializeComponent() =>
        Resources.MergedDictionaries.Add(new Microsoft.UI.Xaml.Controls.XamlControlsResources());

    public Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(Type type) => Metadata.GetXamlType(type);

    public Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(string fullName) => Metadata.GetXamlType(fullName);

    public Microsoft.UI.Xaml.Markup.XmlnsDefinition[] GetXmlnsDefinitions() => Metadata.GetXmlnsDefinitions();
}
