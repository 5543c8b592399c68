using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using Windows.ApplicationModel.Activation;

namespace CalneLio;

/// <summary>
/// Entry point. It owns startup order: headless refresh, COM wrappers, single-instance check,
/// pending update, then the WinUI loop.
/// </summary>
public static class Program
{
    // Key for single-instance registration.
    private const string InstanceKey = "CalneLio";

    [STAThread]
    private static int Main(string[] args)
    {
        // Headless entitlement refresh: no window, no single-instance registration.
        if (args.Contains("--refresh-entitlement", StringComparer.OrdinalIgnoreCase))
            return EntitlementRefreshRunner.RunAsync().GetAwaiter().GetResult();

        // COMWrappers must be installed before any WinRT interface use.
        WinRT.ComWrappersSupport.InitializeComWrappers();

        // Single instance: a second launch redirects and exits.
        var activationArgs = AppInstance.GetCurrent().GetActivatedEventArgs();
        // The first process to register the key owns it. Every later launch gets back the owner
        // instead.
        var keyInstance = AppInstance.FindOrRegisterForKey(InstanceKey);
        if (!keyInstance.IsCurrent)
        {
            // Hands this launch's activation (for example a protocol URI) to the running instance
            // before this process exits.
            RedirectActivationTo(activationArgs, keyInstance);
            return 0;
        }

        // Protocol activations skip the pending-update launch, so the link is handled by the
        // running build rather than lost to an update.
        if (activationArgs.Kind != ExtendedActivationKind.Protocol
            && UpdateLauncher.TryLaunchPendingUpdate())
        {
            return 0;
        }

        // Run WinUI with a DispatcherQueue synchronization context on the UI thread.
        Application.Start(p =>
        {
            // Must be set inside the start callback, on the UI thread, before App is built, so
            // awaits in App code resume on the dispatcher.
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            _ = new App();
        });
        return 0;
    }

    private static void RedirectActivationTo(AppActivationArguments args, AppInstance keyInstance)
    {
        // Redirect on a worker thread and wait up to 10 s for it to finish.
        using var done = new ManualResetEventSlim(false);
        // The redirect runs on a pool thread because waiting on it from this STA thread could
        // block the calls it needs.
        _ = Task.Run(() =>
        {
            try { keyInstance.RedirectActivationToAsync(args).AsTask().Wait(); }
            finally { done.Set(); }
        });
        // A redirect that hangs costs at most 10 s, then the process exits anyway.
        done.Wait(TimeSpan.FromSeconds(10));
    }
}
