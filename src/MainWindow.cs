/*
 * Builds a single three-column window in code: account, plans and call-app tests on the left, the
 * live preview in the middle, and look controls on the right. Model changes arrive through
 * AppModel.Changed and are queued onto the UI thread, where Refresh rewrites every control. The
 * _refreshing flag keeps those writes from being sent back to the model as user edits. A
 * one-second timer reopens the control channel when needed, sends the preview heartbeat, and polls
 * the producer-status and consumer readers. Closing the window stops the timer, drops the preview
 * demand and disposes everything the window owns.
 */
using System.Diagnostics;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Devices.Enumeration;

namespace CalneLio;

/// <summary>
/// The one window, built in code (the XAML compiler is not used). It shows what AppModel holds,
/// re-reading it on every Changed, and calls AppModel when the user changes something. It also
/// owns the preview, the preview demand and the camera status readers.
/// </summary>
public sealed class MainWindow : Window
{
    /// <summary>The virtual camera's own device name, as the call apps list it.</summary>
    const string VirtualCameraName = "TaldaDex";

    /// <summary>
    /// Created in the constructor with this window's DispatcherQueue, and disposed in OnClosed.
    /// </summary>
    readonly AppModel _model;
    /// <summary>
    /// Draws the preview into _panel: started on Loaded, resized on size or scale changes,
    /// suspended while the window is hidden.
    /// </summary>
    readonly Nv12PreviewRenderer _renderer = new();
    /// <summary>
    /// Carries the preview demand and heartbeat; opened in the constructor and reopened by OnTick
    /// while unavailable.
    /// </summary>
    readonly SharedControlWriter _control = new();
    /// <summary>
    /// Polled once a second by OnTick for the camera status line.
    /// </summary>
    readonly SharedProducerStatusReader _producerStatus = new();
    readonly SharedConsumersReader _consumers = new();
    /// <summary>
    /// Fires OnTick every second until OnClosed stops it.
    /// </summary>
    readonly DispatcherQueueTimer _timer;
    /// <summary>
    /// Set while Refresh writes the controls, so their change events do not call AppModel back.
    /// </summary>
    bool _refreshing;
    /// <summary>
    /// Starts true to match the window being shown at creation, so UpdatePreviewShowing only acts
    /// when visibility actually flips.
    /// </summary>
    bool _previewShowing = true;
    /// <summary>
    /// The cycle picked with _cycleToggle; ShowCycle and Subscribe read it, and Refresh never
    /// writes it.
    /// </summary>
    BillingCycle _cycle;
    /// <summary>
    /// Parallel to the _camera items: index i in the chooser is _cameras[i], which is how
    /// SetCameraId gets the device id.
    /// </summary>
    List<DeviceInformation> _cameras = new();

    // ----- Account, messages, plans
    readonly InfoBar _message = new() { Severity = InfoBarSeverity.Warning, IsClosable = true };
    /// <summary>
    /// Opened only by CheckForUpdate.
    /// </summary>
    readonly InfoBar _update = new() { Severity = InfoBarSeverity.Informational, IsClosable = true, Title = "Update ready" };
    readonly TextBlock _restoring = Text("Restoring your session…");
    readonly StackPanel _signedOut = new() { Spacing = 8 };
    readonly TextBlock _authMessage = Text("");
    readonly StackPanel _signedIn = new() { Spacing = 8 };
    readonly TextBlock _account = Text("");
    /// <summary>
    /// Shows the subscription's PillLabel, and only while a subscription exists.
    /// </summary>
    readonly Border _pill = new() { BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 2, 10, 2), HorizontalAlignment = HorizontalAlignment.Left, BorderBrush = new SolidColorBrush(Colors.Gray) };
    readonly TextBlock _pillLabel = Text("");
    /// <summary>
    /// Visible only while AppModel reports the shared settings as unavailable.
    /// </summary>
    readonly TextBlock _serviceMissing = Text("The camera service is not running: looks are saved, but not yet applied to the camera.");
    /// <summary>
    /// Shown only while signed in without an Active subscription.
    /// </summary>
    readonly StackPanel _plans = new() { Spacing = 6 };
    readonly ToggleSwitch _cycleToggle = new() { OffContent = BillingCycle.Monthly.ToggleLabel(), OnContent = BillingCycle.Annual.ToggleLabel() };
    readonly TextBlock _price = Text("");
    readonly TextBlock _billingNote = Text("");
    readonly TextBlock _savings = Text("");
    readonly Button _manage = new() { Content = "Manage subscription" };

    // ----- Looks
    readonly ComboBox _look;
    readonly TextBlock _lookDetail = Text("");
    /// <summary>
    /// One slider per FilterControlKey, filled by BuildLooks and written back by Refresh.
    /// </summary>
    readonly Dictionary<FilterControlKey, Slider> _sliders = new();
    readonly ComboBox _sharpen;
    readonly TextBlock _sharpenDetail = Text("");
    readonly ComboBox _tone;
    readonly TextBlock _toneDetail = Text("");
    readonly ComboBox _lens;
    readonly ComboBox _camera;

    // ----- Preview and camera status
    readonly SwapChainPanel _panel = new();
    /// <summary>
    /// Overlaid on _panel; its text comes from the renderer's state callback through
    /// ShowPreviewState.
    /// </summary>
    readonly TextBlock _previewState = new() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Foreground = new SolidColorBrush(Colors.White) };
    readonly TextBlock _cameraStatus = Text("");
    readonly TextBlock _usedBy = Text("");

    public MainWindow()
    {
        Title = "TaldaDex Studio";
        // Analytics is set up before the model exists, so anything the model records after this
        // point has somewhere to go.
        AnalyticsService.Setup();
        AnalyticsService.CaptureFirstLaunchIfNeeded();
        WindowIcon.ApplyTo(this);

        _model = new AppModel(DispatcherQueue);
        _model.LogEmitted += Log;
        // Changed may be raised off the UI thread, so Refresh is queued onto the dispatcher
        // instead of being called directly.
        _model.Changed += () => DispatcherQueue.TryEnqueue(Refresh);

        // Chooser items are built in Presets order, so the picked index maps straight back into
        // the same list.
        _look = Chooser("Look", TaldaDexLook.Presets.Select(p => (p.Label, (string?)p.Detail)),
            i => _model.ApplyPreset(TaldaDexLook.Presets[i].Id));
        _sharpen = Chooser("Face panel: sharpen", TaldaDexSharpen.Presets.Select(p => (p.Label, (string?)p.Detail)),
            i => _model.SetSharpen(TaldaDexSharpen.Presets[i].Id));
        _tone = Chooser("Tone", TaldaDexTone.Presets.Select(p => (p.Label, (string?)p.Detail)),
            i => _model.SetTone(TaldaDexTone.Presets[i].Id));
        _lens = Chooser("Portrait lens", TaldaDexPortraitLens.Presets.Select(p => (p.Label, (string?)null)),
            i => _model.SetPortraitLens(TaldaDexPortraitLens.Presets[i].Id));
        // Starts empty; LoadCamerasAsync fills it once the devices are listed.
        _camera = Chooser("Camera", Array.Empty<(string, string?)>(), i => _model.SetCameraId(_cameras[i].Id));

        var root = new Grid { ColumnSpacing = 16, Padding = new Thickness(16) };
        // The side columns are 320 and 340 pixels wide, and the preview takes whatever width is
        // left.
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(320) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(340) });
        AddColumn(root, 0, new ScrollViewer { Content = Column(BuildAccount(), BuildCallTests()) });
        AddColumn(root, 1, BuildPreview());
        AddColumn(root, 2, new ScrollViewer { Content = BuildLooks() });
        Content = root;

        // The preview demand makes the camera service render for the preview with no call app open.
        if (!_control.TryOpen(out var error)) Log("WARNING: could not open the camera control channel: " + error);
        _timer = DispatcherQueue.CreateTimer();
        _timer.Interval = TimeSpan.FromSeconds(1);
        _timer.IsRepeating = true;
        _timer.Tick += (_, _) => OnTick();
        _timer.Start();

        // AppWindow.Changed covers minimise and restore, and VisibilityChanged covers hide and
        // show; both end in the same check.
        AppWindow.Changed += (_, _) => UpdatePreviewShowing();
        VisibilityChanged += (_, _) => UpdatePreviewShowing();
        Activated += OnActivated;
        Closed += OnClosed;

        // Refresh runs once here so the controls match the model before the two async loads
        // finish.
        Refresh();
        ShowCycle();
        CheckForUpdate();
        // Both calls are fire-and-forget. LoadCamerasAsync ends in its own Refresh, and
        // RestoreAsync reports back through Changed.
        _ = LoadCamerasAsync();
        _ = _model.RestoreAsync();
    }

    /// <summary>Hands the taldadex:// callback to the model.</summary>
    public void HandleProtocolActivation(Uri uri) => _ = _model.HandleAuthCallbackAsync(uri);

    public void BringToFront()
    {
        // A minimised window is restored first; in any other state it is only activated.
        if (AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } presenter)
            presenter.Restore();
        Activate();
    }

    static void Log(string message) => Debug.WriteLine(message);

    // ----- Account, messages, plans ------------------------------------------

    UIElement BuildAccount()
    {
        var google = new Button { Content = "Continue with Google", HorizontalAlignment = HorizontalAlignment.Stretch };
        // The provider string is what BeginSignIn records as the login's provider.
        google.Click += (_, _) => _model.BeginSignIn("google");
        var apple = new Button { Content = "Continue with Apple", HorizontalAlignment = HorizontalAlignment.Stretch };
        apple.Click += (_, _) => _model.BeginSignIn("apple");
        _signedOut.Children.Add(google);
        _signedOut.Children.Add(apple);
        _signedOut.Children.Add(_authMessage);

        var signOut = new Button { Content = "Sign out" };
        signOut.Click += (_, _) => _model.SignOut();
        _signedIn.Children.Add(_account);
        _signedIn.Children.Add(signOut);

        // Closing the bar clears the model's message; otherwise the next Refresh would reopen it,
        // because IsOpen is derived from the message.
        _message.CloseButtonClick += (_, _) => _model.ClearMessage();
        _pill.Child = _pillLabel;
        _manage.Click += (_, _) => _ = _model.OpenManageSubscriptionAsync();

        // No _refreshing guard is needed here, because Refresh never writes this toggle.
        _cycleToggle.Toggled += (_, _) =>
        {
            _cycle = _cycleToggle.IsOn ? BillingCycle.Annual : BillingCycle.Monthly;
            ShowCycle();
        };
        var subscribe = new Button { Content = "Subscribe" };
        // The raw string form of the cycle picked on the toggle is what SubscribeAsync receives.
        subscribe.Click += (_, _) => _ = _model.SubscribeAsync(_cycle.Raw());
        _plans.Children.Add(Heading("Plans"));
        _plans.Children.Add(_cycleToggle);
        _plans.Children.Add(_price);
        _plans.Children.Add(_billingNote);
        _plans.Children.Add(_savings);
        foreach (var benefit in TaldaDexLook.PlanBenefits) _plans.Children.Add(Text("• " + benefit));
        _plans.Children.Add(subscribe);

        // Every account state's panel is built once here; Refresh switches which ones are visible.
        return Column(Heading("Account"), _restoring, _signedOut, _signedIn, _pill, _plans, _manage,
            Text("Version " + UpdateService.DisplayVersion()));
    }

    void ShowCycle()
    {
        _price.Text = _cycle.MonthlyPrice() + " per month";
        _billingNote.Text = _cycle.BillingNote();
        var badge = _cycle.SavingsBadge();
        _savings.Text = badge ?? "";
        // A null badge collapses the line instead of leaving an empty gap.
        _savings.Visibility = Show(badge is not null);
    }

    void OnActivated(object sender, WindowActivatedEventArgs args)
    {
        // Coming back to the window, say from paying in the browser, re-reads the subscription.
        if (args.WindowActivationState != WindowActivationState.Deactivated && _model.Phase == AuthPhase.SignedIn)
            _ = _model.RefreshSubscriptionAsync();
    }

    void CheckForUpdate()
    {
        // When the gate says not yet, nothing is read and MarkChecked is skipped.
        if (!UpdateService.ShouldCheckNow()) return;
        var status = UpdateService.ReadStatus();
        if (UpdateService.IsUpdateReady(status))
        {
            // IsUpdateReady returning true is relied on to mean the status is not null.
            _update.Message = $"Version {status!.AvailableVersion} is ready and installs the next time TaldaDex starts.";
            // The release-notes link is added only when the status carries a notes URL.
            if (status.NotesUrl is { } notes)
            {
                var link = new HyperlinkButton { Content = "Release notes" };
                link.Click += (_, _) => Launcher.OpenUrl(notes);
                _update.ActionButton = link;
            }
            _update.IsOpen = true;
        }
        // The check is recorded whether or not an update was found.
        UpdateService.MarkChecked();
    }

    UIElement BuildCallTests()
    {
        var column = Column(Heading("Test a call app"));
        // Each app gets a heading, its steps numbered from 1, a dimmed privacy note and an Open
        // button that launches the app's URI.
        foreach (var app in new[] { CallTestApp.Zoom, CallTestApp.Teams, CallTestApp.Meet })
        {
            column.Children.Add(new TextBlock { Text = app.Name, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
            for (var i = 0; i < app.Steps.Length; i++) column.Children.Add(Text($"{i + 1}. {app.Steps[i]}"));
            column.Children.Add(new TextBlock { Text = app.PrivacyNote, TextWrapping = TextWrapping.Wrap, Opacity = 0.7 });
            var open = new Button { Content = "Open" };
            open.Click += (_, _) => Launcher.OpenUrl(app.LaunchUri);
            column.Children.Add(open);
        }
        return column;
    }

    // ----- Looks -------------------------------------------------------------

    UIElement BuildLooks()
    {
        var column = Column(Heading("Look"), _serviceMissing, _look, _lookDetail);
        foreach (var key in Enum.GetValues<FilterControlKey>())
        {
            // Every filter value is a 0 to 1 fraction in steps of 0.01, in the enum's declaration
            // order.
            var slider = new Slider { Header = key.Label(), Minimum = 0, Maximum = 1, StepFrequency = 0.01 };
            // Refresh sets Value, which raises ValueChanged; without the guard, every refresh
            // would write the same values back into the model.
            slider.ValueChanged += (_, e) => { if (!_refreshing) _model.SetFilterValue(key, (float)e.NewValue); };
            _sliders[key] = slider;
            column.Children.Add(slider);
        }
        foreach (var element in new UIElement[] { _sharpen, _sharpenDetail, _tone, _toneDetail, _lens, _camera })
            column.Children.Add(element);
        return column;
    }

    async Task LoadCamerasAsync()
    {
        try
        {
            var devices = await DeviceInformation.FindAllAsync(DeviceClass.VideoCapture);
            // Devices named like the virtual camera, in any letter case, are left out, so the
            // virtual camera cannot be picked as its own input.
            _cameras = devices.Where(d => !string.Equals(d.Name, VirtualCameraName, StringComparison.OrdinalIgnoreCase)).ToList();
        }
        catch (Exception ex)
        {
            // After a failure, _cameras keeps its previous list, which is empty on first load, and
            // the chooser is still rebuilt from it.
            Log("WARNING: could not list cameras: " + ex.Message);
        }
        // Clearing and refilling Items raises SelectionChanged; the guard keeps that from calling
        // SetCameraId.
        _refreshing = true;
        _camera.Items.Clear();
        foreach (var camera in _cameras) _camera.Items.Add(camera.Name);
        _refreshing = false;
        // The saved camera can only be selected after the list exists, so Refresh runs again here.
        Refresh();
    }

    /// <summary>Re-reads the whole model into the controls.</summary>
    void Refresh()
    {
        // The finally block clears the guard even if a model read throws, so later user edits
        // still reach the model.
        _refreshing = true;
        try
        {
            var phase = _model.Phase;
            _restoring.Visibility = Show(phase == AuthPhase.Restoring);
            _signedOut.Visibility = Show(phase == AuthPhase.SignedOut);
            _signedIn.Visibility = Show(phase == AuthPhase.SignedIn);
            _authMessage.Text = _model.AuthMessage;
            // Shows the email when there is one, falls back to the uid, and is blank when signed
            // out.
            _account.Text = _model.User is { } user ? user.Email ?? user.Uid : "";
            _message.Message = _model.Message;
            _message.IsOpen = _model.Message.Length > 0;
            _serviceMissing.Visibility = Show(!_model.SharedSettingsAvailable);

            var subscription = _model.Subscription;
            _pillLabel.Text = subscription?.PillLabel ?? "";
            _pill.Visibility = Show(subscription is not null);
            // A null subscription also counts as not Active, so a signed-in user with no
            // subscription sees the plans.
            _plans.Visibility = Show(phase == AuthPhase.SignedIn && subscription?.Status != SubscriptionStatus.Active);
            _manage.Visibility = Show(phase == AuthPhase.SignedIn && subscription is not null);

            var settings = _model.Settings;
            // Custom is not among the presets: the chooser then shows no item, with Custom's label.
            var look = TaldaDexLook.Look(settings.LookPreset);
            // For Custom, IndexOf returns -1, which clears the selection and lets the placeholder
            // show Custom's label.
            _look.SelectedIndex = IndexOf(TaldaDexLook.Presets, p => p.Id == settings.LookPreset);
            _look.PlaceholderText = look.Label;
            _lookDetail.Text = look.Detail;
            foreach (var (key, slider) in _sliders) slider.Value = settings.Filter.Value(key);
            _sharpen.SelectedIndex = IndexOf(TaldaDexSharpen.Presets, p => p.Id == settings.Filter.Quality);
            _sharpenDetail.Text = TaldaDexSharpen.Preset(settings.Filter.Quality).Detail;
            _tone.SelectedIndex = IndexOf(TaldaDexTone.Presets, p => p.Id == settings.Filter.Tone);
            _toneDetail.Text = TaldaDexTone.Tone(settings.Filter.Tone).Detail;
            _lens.SelectedIndex = IndexOf(TaldaDexPortraitLens.Presets, p => p.Id == _model.PortraitLens);
            // Gives -1, and so no selection, when the saved camera is not in the list or the list
            // has not loaded yet.
            _camera.SelectedIndex = _cameras.FindIndex(c => c.Id == settings.CameraId);
        }
        finally
        {
            _refreshing = false;
        }
    }

    // ----- Preview and camera status -----------------------------------------

    FrameworkElement BuildPreview()
    {
        // Starting on Loaded means ActualWidth and ActualHeight are known; sizes go to the
        // renderer in physical pixels, along with the scales.
        _panel.Loaded += (_, _) => _renderer.Start(_panel, DispatcherQueue,
            Physical(_panel.ActualWidth, _panel.CompositionScaleX), Physical(_panel.ActualHeight, _panel.CompositionScaleY),
            _panel.CompositionScaleX, _panel.CompositionScaleY, ShowPreviewState);
        _panel.SizeChanged += (_, _) => ResizePreview();
        // A DPI change alters the physical size without any layout change, so it resizes too.
        _panel.CompositionScaleChanged += (_, _) => ResizePreview();

        // The black background and 240-pixel minimum keep a visible area before the first frame or
        // while the overlay text shows.
        var preview = new Grid { Background = new SolidColorBrush(Colors.Black), MinHeight = 240 };
        preview.Children.Add(_panel);
        preview.Children.Add(_previewState);

        var hold = new Button { Content = "Hold to compare", HorizontalAlignment = HorizontalAlignment.Center };
        // Handled events too: the button marks the pointer events it uses for its own click.
        hold.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler((_, _) => _model.SetHoldingOriginal(true)), true);
        // Release, cancel and capture loss all end the hold, so the original view cannot stay
        // stuck on when the pointer leaves or is taken.
        foreach (var released in new[] { UIElement.PointerReleasedEvent, UIElement.PointerCanceledEvent, UIElement.PointerCaptureLostEvent })
            hold.AddHandler(released, new PointerEventHandler((_, _) => _model.SetHoldingOriginal(false)), true);

        var grid = new Grid { RowSpacing = 8 };
        // Six rows, one per entry in rows below; only the preview row stretches.
        foreach (var height in new[] { GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto, GridLength.Auto })
            grid.RowDefinitions.Add(new RowDefinition { Height = height });
        UIElement[] rows = { _message, _update, preview, hold, _cameraStatus, _usedBy };
        for (var row = 0; row < rows.Length; row++)
        {
            // Every entry is a FrameworkElement, so the cast holds for all six.
            Grid.SetRow((FrameworkElement)rows[row], row);
            grid.Children.Add(rows[row]);
        }
        return grid;
    }

    /// <summary>
    /// The renderer's callback: a null state hides the overlay, and any string is shown over the
    /// preview.
    /// </summary>
    void ShowPreviewState(string? state)
    {
        _previewState.Text = state ?? "";
        _previewState.Visibility = Show(state is not null);
    }

    void ResizePreview() => _renderer.Resize(
        Physical(_panel.ActualWidth, _panel.CompositionScaleX), Physical(_panel.ActualHeight, _panel.CompositionScaleY),
        _panel.CompositionScaleX, _panel.CompositionScaleY);

    /// <summary>
    /// Converts a layout size to device pixels, rounded; for example, 401 × 1.25 = 501.25 gives
    /// 501.
    /// </summary>
    static int Physical(double size, double scale) => (int)Math.Round(size * scale);

    /// <summary>A minimised or hidden window stops rendering and drops its preview demand.</summary>
    void UpdatePreviewShowing()
    {
        // A presenter that is not an OverlappedPresenter yields null here, which counts as not
        // minimised.
        var showing = AppWindow.IsVisible
            && (AppWindow.Presenter as OverlappedPresenter)?.State != OverlappedPresenterState.Minimized;
        // AppWindow.Changed also fires for moves and resizes; those leave showing unchanged and
        // return here.
        if (showing == _previewShowing) return;
        _previewShowing = showing;
        _renderer.SetSuspended(!showing);
        // Only hiding drops the demand; once the window shows again, the next tick's heartbeat
        // renews it.
        if (!showing) _control.StopPreviewDemand(false);
    }

    void OnTick()
    {
        // The camera service may start after the window or restart, so the channel is reopened.
        if (!_control.IsAvailable) _control.TryOpen(out _);
        // No heartbeat is sent while the window is hidden, so this window's preview demand is not
        // kept alive.
        if (_previewShowing) _control.Heartbeat();
        var (status, flags) = _producerStatus.Read();
        _cameraStatus.Text = StatusText(status)
            + ((flags & SharedProducerStatusReader.FlagCpuFallback) != 0 ? " Running on the CPU, so it may be slower." : "");
        var consumers = _consumers.Read();
        // Named consumers come first; with none, a fresh external demand still counts as use;
        // otherwise the camera is reported idle.
        _usedBy.Text = consumers.Count > 0 ? "Used by " + string.Join(", ", consumers.Select(c => c.DisplayName)) + "."
            : _control.IsExternalDemandFresh() ? "Another app is using the camera."
            : "No app is using the camera.";
    }

    /// <summary>
    /// Any status not listed, including the not-running case, falls to the last arm.
    /// </summary>
    static string StatusText(SharedProducerStatusReader.Status status) => status switch
    {
        SharedProducerStatusReader.Status.Starting => "The camera is starting.",
        SharedProducerStatusReader.Status.Live => "The camera is live.",
        SharedProducerStatusReader.Status.Gated => "Retouching is paused until the subscription is active.",
        SharedProducerStatusReader.Status.NoCamera => "No camera was found.",
        SharedProducerStatusReader.Status.CameraPermissionDenied => "Windows is blocking camera access.",
        SharedProducerStatusReader.Status.CameraBusy => "The camera is in use by another app.",
        SharedProducerStatusReader.Status.CaptureFailure => "The camera could not be read.",
        SharedProducerStatusReader.Status.ModelFailure => "Retouching could not start.",
        _ => "The camera service is not running.",
    };

    void OnClosed(object sender, WindowEventArgs args)
    {
        // The timer stops first so OnTick cannot run against readers that are about to be
        // disposed, and the demand is dropped before its writer is disposed.
        _timer.Stop();
        _control.StopPreviewDemand(true);
        _renderer.Dispose();
        _control.Dispose();
        _producerStatus.Dispose();
        _consumers.Dispose();
        _model.Dispose();
        // Analytics shuts down last, after the model it was set up before.
        AnalyticsService.Shutdown();
    }

    // ----- Helpers -----------------------------------------------------------

    ComboBox Chooser(string header, IEnumerable<(string Label, string? Detail)> items, Action<int> picked)
    {
        var box = new ComboBox { Header = header, HorizontalAlignment = HorizontalAlignment.Stretch };
        foreach (var (label, detail) in items)
        {
            var item = new ComboBoxItem { Content = label };
            if (detail is not null) ToolTipService.SetToolTip(item, detail);
            box.Items.Add(item);
        }
        // A cleared selection (-1), such as during Items.Clear, never calls picked, and the guard
        // stops selections made by Refresh.
        box.SelectionChanged += (_, _) => { if (!_refreshing && box.SelectedIndex >= 0) picked(box.SelectedIndex); };
        return box;
    }

    /// <summary>
    /// A linear search returning the first match, or -1 when nothing matches; Refresh uses -1 to
    /// clear a chooser.
    /// </summary>
    static int IndexOf<T>(IReadOnlyList<T> items, Func<T, bool> match)
    {
        for (var i = 0; i < items.Count; i++) if (match(items[i])) return i;
        return -1;
    }

    static StackPanel Column(params UIElement[] children)
    {
        var panel = new StackPanel { Spacing = 10 };
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    static void AddColumn(Grid grid, int column, FrameworkElement element)
    {
        Grid.SetColumn(element, column);
        grid.Children.Add(element);
    }

    static TextBlock Text(string text) => new() { Text = text, TextWrapping = TextWrapping.Wrap };

    static TextBlock Heading(string text) => new() { Text = text, FontSize = 18, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold };

    /// <summary>
    /// Collapsed also removes the element from layout, so hidden parts leave no gaps.
    /// </summary>
    static Visibility Show(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;
}
