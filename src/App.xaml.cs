using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.Windows.AppLifecycle;
using System;
using System.IO;
using Windows.ApplicationModel.Activation;

namespace CalneLio;

/// <summary>
/// Provides application-specific behavior to supplement the default Application class.
/// </summary>
public partial class App : Application
{
    MainWindow? _window;

    static void CrashLog(string stage, Exception ex)
    {
        // Crash logging must never throw itself, so any failure writing the temp-folder log is
        // swallowed.
        try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "taldadex-studio-crash.log"), $"[{DateTime.Now:O}] {stage}: {ex}\n"); } catch { }
    }

    /// <summary>
    /// Initializes the singleton application object.  This is the first line of authored code
    /// executed, and as such is the logical equivalent of main() or WinMain().
    /// </summary>
    public App()
    {
        // Registered before InitializeComponent so a failure during XAML load is still logged.
        UnhandledException += (_, e) => CrashLog("unhandled", e.Exception);
        // Logs and rethrows, so a failed XAML load still terminates startup rather than running
        // half-initialised.
        try { this.InitializeComponent(); } catch (Exception ex) { CrashLog("App.InitializeComponent", ex); throw; }
    }

    /// <summary>
    /// Invoked when the application is launched.
    /// </summary>
    /// <param name="args">Details about the launch request and process.</param>
    protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
    {
        // Re-registers the taldadex scheme on every launch so the command points at the current
        // executable path.
        RegisterProtocol();
        try { _window = new MainWindow(); } catch (Exception ex) { CrashLog("MainWindow ctor", ex); throw; }
        // Subscribed before Activate so a redirected activation arriving during startup is not
        // lost.
        AppInstance.GetCurrent().Activated += OnRedirectedActivation;
        _window.Activate();
        // The initial activation is handled after the window exists, because protocol handling is
        // forwarded to it.
        HandleActivation(AppInstance.GetCurrent().GetActivatedEventArgs());
    }

    /// <summary>
    /// Redirected activations arrive off the UI thread; the work is marshalled onto the window's
    /// dispatcher before touching UI.
    /// </summary>
    private void OnRedirectedActivation(object? sender, AppActivationArguments args) =>
        _window?.DispatcherQueue.TryEnqueue(() =>
        {
            HandleActivation(args);
            _window?.BringToFront();
        });

    private void HandleActivation(AppActivationArguments args)
    {
        Uri? uri = null;
        if (args.Kind == ExtendedActivationKind.Protocol && args.Data is IProtocolActivatedEventArgs protocol) uri = protocol.Uri;
        if (args.Kind == ExtendedActivationKind.Launch && args.Data is ILaunchActivatedEventArgs launch) uri = FirstTaldaDexUri(launch.Arguments);
        if (uri != null) _window?.HandleProtocolActivation(uri);
    }

    private static Uri? FirstTaldaDexUri(string commandLine)
    {
        if (string.IsNullOrWhiteSpace(commandLine)) return null;
        // Splits on spaces only, so a quoted argument containing spaces is broken apart; the
        // scheme's URIs are expected to contain none.
        foreach (var arg in commandLine.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = arg.Trim('"');
            if (candidate.StartsWith("taldadex://", StringComparison.OrdinalIgnoreCase) &&
                Uri.TryCreate(candidate, UriKind.Absolute, out var uri)) return uri;
        }
        return null;
    }

    static void RegisterProtocol()
    {
        try
        {
            var exe = Environment.ProcessPath ?? "";
            if (exe.Length == 0) return;
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes\taldadex");
            key.SetValue(null, "URL:TaldaDex");
            key.SetValue("URL Protocol", "");
            using var icon = key.CreateSubKey("DefaultIcon");
            icon.SetValue(null, $"\"{exe}\",0");
            using var command = key.CreateSubKey(@"shell\open\command");
            // "%1" is quoted so the shell passes the whole URI as one argument.
            command.SetValue(null, $"\"{exe}\" \"%1\"");
        }
        catch
        {
            // Protocol registration is best-effort; it fails silently if unavailable.
        }
    }
}
