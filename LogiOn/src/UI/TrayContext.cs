/*
 * Runs the app as a tray icon that ties together the settings store, log, keeper engine and
 * license session. A 500 ms UI timer drives the periodic work: it polls a named show event,
 * evaluates the license and refreshes it once a minute, starts battery reads and ticks the engine.
 * Settings changes from the menu, the engine's automatic turn-off and the advanced window all pass
 * through ApplySettings, which validates, saves, reconfigures and redraws. UpdateDisplay turns
 * engine state, errors, battery and trial status into the menu, tooltip, icon and window status.
 * System events are posted onto the UI thread through a hidden control, and every handler checks
 * the exiting flag that ShutdownAsync sets before it tears everything down.
 */
using System.Diagnostics;
using System.Windows.Forms;
using LogiOn.Core;
using LogiOn.Hardware;
using LogiOn.Licensing;
using LogiOn.Localization;

namespace LogiOn.UI;

internal sealed class TrayContext : ApplicationContext
{
    private readonly SettingsStore _store;
    private readonly AppLog _log;
    private AppSettings _settings;
    private readonly KeeperEngine _engine;
    private readonly LicenseSession _licensing;
    private Task? _licenseTask;
    private DateTimeOffset _nextLicenseCheck;
    private readonly Stopwatch _uptime = Stopwatch.StartNew();
    private readonly TrialExpiryReminder _trialReminder = new();
    private readonly NotifyIcon _tray;
    private readonly TrayMenu _menu;
    /// <summary>
    /// Ticks every 500 ms, but license refreshes and battery reads throttle themselves to about
    /// once a minute, so most ticks only poll, redraw and tick the engine.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 500 };
    /// <summary>
    /// A hidden control used only so BeginInvoke can post work onto the UI thread; its handle is
    /// forced into existence in the constructor, because BeginInvoke needs a created handle.
    /// </summary>
    private readonly Control _dispatcher = new();
    private AdvancedSettingsForm? _window;
    private readonly Icon _offIcon = TrayArtwork.CreateForState(ActivityState.Off);
    private readonly Icon _activeIcon = TrayArtwork.CreateForState(ActivityState.Active);
    private readonly Icon _errorIcon = TrayArtwork.CreateForState(ActivityState.Error);
    private readonly Icon _searchingIcon = TrayArtwork.CreateForState(ActivityState.Searching);
    private readonly Icon _trialExpiredIcon = TrayArtwork.CreateTrialExpired();
    /// <summary>
    /// Auto-reset, so the non-blocking WaitOne in the timer consumes each signal and opens the
    /// window once per signal.
    /// </summary>
    private readonly System.Threading.EventWaitHandle _showEvent = new(false, System.Threading.EventResetMode.AutoReset,
        @"Local\LogiOn.Show");
    private BatteryReading? _battery;
    private Task? _batteryTask;
    private DateTimeOffset _nextBatteryRead;
    /// <summary>
    /// Bumped whenever an in-flight battery read would be stale; RefreshBatteryAsync captures it
    /// before awaiting and drops any result whose generation no longer matches.
    /// </summary>
    private int _batteryGeneration;
    private string? _settingsError;
    private string? _startupError;
    private bool _startupChanging;
    /// <summary>
    /// Null until the first ApplyLicense, so the first entitlement state is always logged and later
    /// ones only when they change.
    /// </summary>
    private bool? _lastEntitlementAllowed;
    /// <summary>
    /// Set once by ShutdownAsync; every handler and async continuation checks it so nothing touches
    /// disposed objects after shutdown begins.
    /// </summary>
    private bool _exiting;

    public TrayContext(string dataDirectory, bool show, string? legacyDirectory = null)
    {
        _store = new SettingsStore(dataDirectory, legacyDirectory);
        // A load problem is returned as text rather than thrown, so startup continues with
        // whatever settings Load produced.
        _settings = _store.Load(out _settingsError);
        L10n.Configure(_settings.Language);
        _menu = new TrayMenu();
        _log = new AppLog(dataDirectory);
        _log.Write("LogiOn 2.0 started. Battery display uses Windows' cache; HID ping is the default technique.");
        if (_settingsError is not null) _log.Write(_settingsError);
        // Saving immediately after loading writes back the loaded settings; a failure only records
        // an error for the display and does not stop startup.
        try { _store.Save(_settings); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        { _settingsError = $"Could not save preferences: {error.Message}"; }
        _engine = new KeeperEngine(TechniqueFactory.Create);
        _licensing = LicenseSession.CreateForBuild(StartupRegistration.IsPackaged,
            message => _log.Write(message));
        if (!_licensing.View.LicensingRequired)
            _log.Write("Local test build: licensing is disabled. No activation, license refresh or trial will be started.");
        // Reading Handle creates the control's window handle here, on the UI thread.
        _ = _dispatcher.Handle;
        _tray = new NotifyIcon { Text = "LogiOn", Icon = _offIcon, ContextMenuStrip = _menu, Visible = true };
        _tray.DoubleClick += (_, _) => ShowAdvanced();
        _tray.BalloonTipClicked += (_, _) => ShowAdvanced();
        _engine.Changed += UpdateDisplay;
        _licensing.Changed += ApplyLicense;
        _engine.ResultReceived += result =>
        {
            var status = result.Success ? "OK" : result.Searching ? "SEARCH" : "FAIL";
            _log.Write($"{status} [{TechniqueCatalog.Label(_settings.Technique)}] {result.Summary} {result.Details}");
            // A battery value carried on a successful engine result replaces the cached reading at
            // once, stamped with the current time for both timestamps.
            if (result.Success && result.BatteryPercent is { } percent)
                _battery = BatteryReading.Create(percent, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow);
        };
        _engine.AutomaticallyTurnedOff += _ =>
        {
            _log.Write("Turned off after five consecutive searches without reaching the dialpad. Use the dial, then turn LogiOn on to try again.");
            ApplySettings(_settings.SetRunning(false));
        };
        // Toggles power: when the technique is Off it asks to run, otherwise it asks to stop.
        _menu.PowerItem.Click += (_, _) => ApplySettings(_settings.SetRunning(
            _settings.Technique == TechniqueKind.Off));
        _menu.AdvancedItem.Click += (_, _) => ShowAdvanced();
        _menu.StartupItem.Click += async (_, _) =>
        {
            // Disabled while the async registration call runs, and kept so by menu refreshes, so a
            // second click cannot start an overlapping change.
            _startupChanging = true;
            _menu.StartupItem.Enabled = false;
            try
            {
                // Requests the opposite of the current check mark; the finally block re-reads the
                // real state instead of trusting this request.
                await StartupRegistration.SetEnabledAsync(!_menu.StartupItem.Checked);
                _startupError = null;
            }
            catch (Exception exception)
            {
                _startupError = exception.Message;
                _log.Write("Startup preference: " + exception.Message);
                ShowAdvanced();
            }
            finally
            {
                _startupChanging = false;
                // The refresh sets Enabled from the real status now that _startupChanging is
                // false, which re-enables the item.
                if (!_exiting) await RefreshStartupAsync();
                UpdateDisplay();
            }
        };
        _menu.QuitItem.Click += async (_, _) => await ShutdownAsync();
        // Theme and status are refreshed as the menu opens so it never shows stale text; the
        // startup state is re-read asynchronously.
        _menu.Opening += async (_, _) =>
        {
            _menu.ApplyTheme(_settings.Theme);
            UpdateDisplay();
            await RefreshStartupAsync();
        };
        _engine.Configure(_settings);
        ApplyLicense(_licensing.View);
        _menu.ApplyTheme(_settings.Theme);
        _timer.Tick += async (_, _) =>
        {
            // WaitOne(0) does not block, so a pending show request is picked up within one tick.
            if (_showEvent.WaitOne(0)) ShowAdvanced();
            _licensing.Evaluate();
            if (_licensing.View.LicensingRequired && (_licenseTask is null || _licenseTask.IsCompleted)
                && DateTimeOffset.UtcNow >= _nextLicenseCheck)
            {
                // The next check time is set before the task starts, so a slow or failing refresh
                // is retried at most once a minute rather than on every tick.
                _nextLicenseCheck = DateTimeOffset.UtcNow.AddMinutes(1);
                _licenseTask = RefreshLicenseAsync();
            }
            // A new battery task starts whenever the previous one has finished;
            // RefreshBatteryAsync itself enforces the one-minute spacing.
            if (_batteryTask is null || _batteryTask.IsCompleted) _batteryTask = RefreshBatteryAsync();
            UpdateDisplay();
            await _engine.TickAsync(false);
        };
        _timer.Start();
        Microsoft.Win32.SystemEvents.PowerModeChanged += OnPowerModeChanged;
        Microsoft.Win32.SystemEvents.SessionEnding += OnSessionEnding;
        Microsoft.Win32.SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
        // Posted rather than called, so the window opens once the message loop is running.
        if (show) _dispatcher.BeginInvoke(new Action(ShowAdvanced));
    }

    private async Task RefreshLicenseAsync()
    {
        // Initialization runs before every refresh; the exiting check between the two skips the
        // refresh if shutdown started meanwhile.
        await _licensing.InitializeAsync(startTrialIfFirstLaunch: true);
        if (_exiting) return;
        await _licensing.RefreshAsync();
    }

    private void ApplyLicense(LicenseView license)
    {
        if (_exiting) return;
        if (_lastEntitlementAllowed != license.IsEntitled)
        {
            _lastEntitlementAllowed = license.IsEntitled;
            _log.Write(license.IsEntitled
                ? "Run access available. The selected technique can contact the dialpad."
                : "Run access blocked by licensing. No dialpad requests will be sent; see Advanced Settings > License for the reason.");
        }
        var until = license.OfflineUntilUtc;
        // The engine gets the earlier of the offline deadline and the license expiry; for example,
        // offline until the 10th with expiry on the 5th gives the 5th, and with no offline
        // deadline the expiry alone is used.
        if (license.LicenseExpiresUtc is { } expires && (until is null || expires < until)) until = expires;
        _engine.SetEntitlement(license.IsEntitled, license.Message, until);
        _window?.UpdateLicense(license);
    }

    private async Task RefreshStartupAsync()
    {
        try
        {
            var status = await StartupRegistration.GetAsync();
            if (_exiting) return;
            _menu.StartupItem.Checked = status.Enabled;
            _menu.StartupItem.Enabled = status.Available && !_startupChanging;
            _menu.StartupItem.ToolTipText = L10n.Message(status.Detail);
            if (status.Enabled || _startupError?.StartsWith("Could not read startup preference:",
                StringComparison.Ordinal) == true) _startupError = null;
        }
        catch (Exception exception)
        {
            if (_exiting) return;
            _startupError = "Could not read startup preference: " + exception.Message;
            _menu.StartupItem.Enabled = false;
        }
    }

    private async Task RefreshBatteryAsync()
    {
        // MinValue in _nextBatteryRead forces an immediate read; while the engine is suspended no
        // read is attempted.
        if (_exiting || _engine.Snapshot.Suspended || DateTimeOffset.UtcNow < _nextBatteryRead) return;
        // Set before awaiting, so ticks during the read do not start a second one.
        _nextBatteryRead = DateTimeOffset.UtcNow.AddMinutes(1);
        var generation = _batteryGeneration;
        try
        {
            var reading = await WindowsBatteryReader.ReadAsync(_settings);
            // The reading is discarded if shutdown began or the device or technique changed while
            // it was being read.
            if (_exiting || generation != _batteryGeneration) return;
            _battery = reading;
            UpdateDisplay();
        }
        catch (Exception error)
        {
            // Only a still-current read may clear the cached value and log the failure.
            if (!_exiting && generation == _batteryGeneration)
            {
                _battery = null;
                _log.Write("Battery cache unavailable: " + error.Message);
            }
        }
    }

    private void ApplySettings(AppSettings settings)
    {
        if (_exiting) return;
        // Validated first, so every comparison and the saved copy use corrected values.
        settings = settings.Validated();
        var languageChanged = settings.Language != _settings.Language;
        // The technique is compared with the engine's snapshot rather than the old settings, so
        // the engine is reconfigured whenever its actual technique differs.
        var techniqueChanged = settings.Technique != _engine.Snapshot.Technique
            || settings.IntervalSeconds != _settings.IntervalSeconds
            || settings.BluetoothDeviceId != _settings.BluetoothDeviceId;
        // A new preferred technique or device makes the cached battery value meaningless: it is
        // cleared, in-flight reads are invalidated and the next read is due at once.
        if (settings.PreferredTechnique != _settings.PreferredTechnique
            || settings.BluetoothDeviceId != _settings.BluetoothDeviceId)
        {
            _battery = null;
            _batteryGeneration++;
            _nextBatteryRead = DateTimeOffset.MinValue;
        }
        _settings = settings;
        // On a save failure the new settings still apply in memory for this session, and the error
        // is shown as the display detail.
        try { _store.Save(settings); _settingsError = null; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        { _settingsError = "Preferences apply for this session only. " + error.Message; _log.Write(_settingsError); }
        if (techniqueChanged)
        {
            _log.Write($"{TechniqueCatalog.Label(settings.Technique)}; interval {settings.IntervalSeconds}s.");
            _engine.Configure(settings);
            _engine.TickAsync(false);
        }
        if (languageChanged) L10n.Configure(settings.Language);
        _menu.ApplyTheme(settings.Theme);
        // A language change rebuilds the window so its text is re-rendered; ApplySettings can run
        // inside that window's own SettingsSelected event, so the dispose and reopen are posted to
        // run after it returns, keeping the old position.
        if (languageChanged && _window is { } oldWindow)
        {
            _window = null;
            _dispatcher.BeginInvoke(new Action(() =>
            {
                var placement = oldWindow.Location;
                oldWindow.Dispose();
                if (_exiting) return;
                ShowAdvanced();
                if (_window is not null) _window.Location = placement;
            }));
        }
        else _window?.ApplySettings(settings);
        UpdateDisplay();
    }

    private void ShowAdvanced()
    {
        if (_exiting) return;
        // An existing window is reused; a new one is built only when none exists or the previous
        // one was closed and disposed.
        if (_window is null || _window.IsDisposed)
        {
            _window = new AdvancedSettingsForm(_settings, _log);
            _window.SettingsSelected += ApplySettings;
            _window.ActivationRequested += async key => await _licensing.ActivateAsync(key);
            _window.TrialRequested += async () => await _licensing.StartTrialAsync();
            _window.LicenseRefreshRequested += async () => await _licensing.RefreshAsync(force: true);
            _window.DeactivationRequested += async () => await _licensing.DeactivateAsync();
            _window.ProbeRequested += async () => await _engine.TickAsync(true);
            // Reconnecting invalidates any in-flight battery read and makes the next read due
            // immediately.
            _window.ReconnectRequested += () =>
            {
                _batteryGeneration++;
                _nextBatteryRead = DateTimeOffset.MinValue;
                _engine.Reconnect();
                _engine.TickAsync(false);
            };
        }
        _window.Show(); _window.WindowState = FormWindowState.Normal; _window.Activate();
        UpdateDisplay(); _window.UpdateLicense(_licensing.View); _window.RefreshDevicesAsync();
    }

    private void UpdateDisplay()
    {
        if (_exiting) return;
        var snapshot = _engine.Snapshot;
        // Only one detail is shown, taken in order: settings error, then startup error, then log
        // write error.
        var detail = _settingsError ?? _startupError
            ?? (_log.WriteError is { } logError ? "Log file unavailable: " + logError : null);
        var state = TrayState.From(snapshot, detail);
        // Evaluate decides when the balloon appears; while Highlighted is set, the trial message
        // replaces the engine state in the menu, tooltip and icon.
        if (_trialReminder.Evaluate(_licensing.View, _uptime.Elapsed))
            _tray.ShowBalloonTip(8000,
                L10n.T("LogiOn · Trial expired"),
                L10n.T(TrialExpiryReminder.Message),
                ToolTipIcon.Info);
        if (_trialReminder.Highlighted)
            state = new TrayState(ActivityState.Paused, TrialExpiryReminder.Message);
        _menu.Update(state, _battery, _settings.Technique != TechniqueKind.Off);
        _tray.Text = _trialReminder.Highlighted
            ? L10n.T("LogiOn · Trial expired")
            : "LogiOn · " + L10n.T(state.Label) + (_battery is null ? "" : " · " + L10n.F("Battery {0}%", _battery.Percent));
        // Paused, Off and any other state without its own arm use the off icon.
        _tray.Icon = _trialReminder.Highlighted
            ? _trialExpiredIcon
            : state.Activity switch
            {
                ActivityState.Error => _errorIcon,
                ActivityState.Active => _activeIcon,
                ActivityState.Searching => _searchingIcon,
                _ => _offIcon
            };
        _window?.UpdateStatus(snapshot, _battery, detail);
    }

    private void OnUserPreferenceChanged(object sender, Microsoft.Win32.UserPreferenceChangedEventArgs args)
    {
        // SystemEvents may raise this on another thread, so the work is posted to the UI thread,
        // and skipped if the dispatcher is gone, since BeginInvoke would fail on it.
        if (_exiting || _dispatcher.IsDisposed) return;
        _dispatcher.BeginInvoke(new Action(() =>
        {
            if (_exiting) return;
            _menu.ApplyTheme(_settings.Theme);
            _window?.ApplySettings(_settings);
            UpdateDisplay();
        }));
    }

    private void OnPowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs args)
    {
        if (_exiting || _dispatcher.IsDisposed) return;
        _dispatcher.BeginInvoke(new Action(async () =>
        {
            if (_exiting) return;
            // On suspend the generation bump drops any in-flight battery read, and a final tick
            // lets the engine act on the suspended state.
            if (args.Mode == Microsoft.Win32.PowerModes.Suspend)
            {
                _log.Write("Windows suspend: releasing connection hold and stopping requests.");
                _batteryGeneration++;
                _engine.SetSuspended(true);
                await _engine.TickAsync(false);
            }
            else if (args.Mode == Microsoft.Win32.PowerModes.Resume)
            {
                _log.Write("Windows resumed: reconnecting.");
                // After resume the battery is read again at the next tick instead of waiting out
                // the minute.
                _nextBatteryRead = DateTimeOffset.MinValue;
                _engine.SetSuspended(false);
            }
        }));
    }

    private void OnSessionEnding(object sender, Microsoft.Win32.SessionEndingEventArgs args)
    {
        if (_exiting || _dispatcher.IsDisposed) return;
        _dispatcher.BeginInvoke(new Action(async () => await ShutdownAsync()));
    }

    private async Task ShutdownAsync()
    {
        if (_exiting) return;
        // Set before any await, so a second quit or session-end request returns at once and all
        // other handlers stop.
        _exiting = true;
        _timer.Stop(); _menu.Enabled = false; _tray.Text = "LogiOn · Stopping"; _window?.Hide();
        _log.Write("Quitting: draining pending requests and releasing device handles.");
        // Unsubscribing before Dispose keeps license changes raised during disposal from reaching
        // ApplyLicense.
        _licensing.Changed -= ApplyLicense;
        _licensing.Dispose();
        Microsoft.Win32.SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        Microsoft.Win32.SystemEvents.SessionEnding -= OnSessionEnding;
        Microsoft.Win32.SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
        try
        {
            // The engine is disposed before the pending battery task is awaited; a failure in
            // either is logged and the remaining cleanup still runs.
            await _engine.DisposeAsync();
            if (_batteryTask is not null) await _batteryTask;
        }
        catch (Exception error) { _log.Write("Device cleanup failed: " + error.Message); }
        _tray.Visible = false; _tray.Dispose(); _window?.Dispose(); _timer.Dispose();
        _dispatcher.Dispose(); _menu.Dispose(); _showEvent.Dispose();
        _offIcon.Dispose(); _activeIcon.Dispose(); _errorIcon.Dispose(); _searchingIcon.Dispose();
        _trialExpiredIcon.Dispose();
        // Ends the message loop that this ApplicationContext runs.
        ExitThread();
    }

    internal static void Open(string target)
    {
        // UseShellExecute lets the target be a file or URL opened by its default handler; any
        // failure is shown to the user instead of thrown.
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
        catch (Exception error) { MessageBox.Show(error.Message, "LogiOn", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }
}
