/*
 * Wraps a LicensingClient so a UI can drive licensing through one LicenseView value and a Changed
 * event. The factory builds either a working session from an embedded trust-key JSON resource, a
 * DPAPI state store and an owned HttpClient, or an inert session whose client is null and whose
 * view only carries an explanation. InitializeAsync must succeed before refresh, trial, activation
 * or deactivation do anything. Each of those runs through RunAsync, which allows one operation at
 * a time and turns the client's snapshot into the view via Publish, and Dispose cancels pending
 * work.
 */
using RalraVel.Licensing;
using System.Net.Http;
using System.Text.Json;

namespace LogiOn.Licensing;

/// <summary>
/// Thin UI-facing coordinator for the common .NET license client. It intentionally has no WinForms
/// reference and performs no DPAPI or server persistence itself.
/// </summary>
public sealed class LicenseSession : IDisposable
{
    /// <summary>
    /// Null in the inert sessions built by the private constructors, and every operation checks
    /// this and then does nothing.
    /// </summary>
    private readonly LicensingClient? _client;
    /// <summary>
    /// Set only on the factory path that creates the HttpClient, so Dispose releases only a client
    /// this class made.
    /// </summary>
    private readonly HttpClient? _ownedHttp;
    private readonly Action<string>? _diagnostic;
    private readonly TimeProvider _clock;
    private readonly Func<bool> _internetAvailable;
    /// <summary>
    /// Returns false when this is not the first startup, which suppresses the automatic trial in
    /// InitializeAsync.
    /// </summary>
    private readonly Func<CancellationToken, Task<bool>>? _recordFirstStartup;
    private readonly Func<string?>? _savedLicenseKey;
    private readonly CancellationTokenSource _shutdown = new();
    private bool _initialized;
    /// <summary>
    /// Set for the whole of RunAsync, and any operation requested meanwhile is ignored rather than
    /// queued.
    /// </summary>
    private bool _busy;
    private bool _disposed;

    public LicenseView View { get; private set; }

    public event Action<LicenseView>? Changed;

    public LicenseSession(
        LicensingClient client,
        Action<string>? diagnostic = null,
        TimeProvider? clock = null,
        Func<bool>? internetAvailable = null,
        Func<CancellationToken, Task<bool>>? recordFirstStartup = null,
        Func<string?>? savedLicenseKey = null)
    {
        _client = client;
        _diagnostic = diagnostic;
        _clock = clock ?? TimeProvider.System;
        _internetAvailable = internetAvailable ?? InternetAvailable;
        _recordFirstStartup = recordFirstStartup;
        _savedLicenseKey = savedLicenseKey;
        // Client diagnostics go out through the same prefixed sink, and Dispose unsubscribes.
        _client.Diagnostic += OnDiagnostic;
        View = new LicenseView(
            IsEntitled: false,
            CanStartTrial: false,
            HasLicenseKey: false,
            Busy: false,
            Message: "Checking the license saved on this PC…",
            OfflineUntilUtc: null,
            LicenseExpiresUtc: null,
            Available: false,
            LicensingRequired: true);
    }

    /// <summary>
    /// Builds a session without a client, so every operation is a no-op and the view keeps the
    /// given explanation with Available false.
    /// </summary>
    private LicenseSession(string unavailable)
    {
        _clock = TimeProvider.System;
        _internetAvailable = InternetAvailable;
        View = new LicenseView(
            IsEntitled: false,
            CanStartTrial: false,
            HasLicenseKey: false,
            Busy: false,
            Message: unavailable,
            OfflineUntilUtc: null,
            LicenseExpiresUtc: null,
            Available: false,
            LicensingRequired: true);
    }

    /// <summary>
    /// Used when licensing is switched off for the build, and the view passed in is entitled with
    /// LicensingRequired false.
    /// </summary>
    private LicenseSession(LicenseView view)
    {
        _clock = TimeProvider.System;
        _internetAvailable = InternetAvailable;
        View = view;
    }

    internal static bool IsLocalDevelopmentBuild => false;

    public static LicenseSession CreateForBuild(bool isPackaged, Action<string>? diagnostic = null)
    {
        // Local development/test builds must not require public signing keys or a server to create
        // a trial.
        if (IsLocalDevelopmentBuild)
            return new LicenseSession(new LicenseView(true, false, false, false,
                "Local test build. Licensing is disabled; no activation or trial is started.",
                null, null, false, false));
        return CreateDirect(isPackaged, diagnostic);
    }

    /// <summary>
    /// Chains to the public constructor and then records the HttpClient as owned so Dispose
    /// releases it.
    /// </summary>
    private LicenseSession(LicensingClient client, HttpClient http, Action<string>? diagnostic,
        Func<CancellationToken, Task<bool>> recordFirstStartup, Func<string?> savedLicenseKey)
        : this(client, diagnostic, recordFirstStartup: recordFirstStartup, savedLicenseKey: savedLicenseKey)
    {
        _ownedHttp = http;
    }

    public static LicenseSession CreateDirect(bool isPackaged, Action<string>? diagnostic = null)
    {
        // Packaged builds never read the trust keys or create a client.
        if (isPackaged)
            return new LicenseSession("This packaged build needs a separate Microsoft Store license integration. Direct activation is unavailable.");

        try
        {
            using Stream stream = typeof(LicenseSession).Assembly.GetManifestResourceStream(
                "LogiOn.Licensing.trusted-license-keys.json") ?? throw new InvalidDataException("Missing trust configuration.");
            using StreamReader reader = new(stream);
            string json = reader.ReadToEnd();
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement keys = document.RootElement.GetProperty("keys");
            // An empty key list yields an inert session instead of a client that could verify
            // nothing.
            if (keys.GetArrayLength() == 0)
                return new LicenseSession("Licensing is not configured in this build. Install a release with Brightlane's trusted signing keys before activating or starting a trial.");
            Es256ReceiptVerifier verifier = Es256ReceiptVerifier.FromJson(json);

            HttpClient http = new() { Timeout = TimeSpan.FromSeconds(20) };
            WriteDiagnostic(diagnostic, $"Client SDK={typeof(LicensingClient).Assembly.GetName().Version}; trustedKeys={keys.GetArrayLength()}; authority=https://brightlane.example.");
            // The store later supplies both the first-startup check and the saved key shown in the
            // view.
            DpapiLicenseStateStore store = new(null);
            return new LicenseSession(new LicensingClient(CreateClientOptions(), http, store, verifier),
                http, diagnostic, store.TryRecordFirstStartupAsync, () => store.SavedLicenseKey);
        }
        catch (Exception exception)
        {
            // Any failure reading or parsing the resource, or building the verifier or client,
            // lands here. Only the exception type name is logged, and the returned session is
            // inert.
            WriteDiagnostic(diagnostic, $"Client initialization failed; error={exception.GetType().Name}.");
            return new LicenseSession("The licensing configuration could not be read. Reinstall LogiOn or contact Brightlane support.");
        }
    }

    internal static LicenseClientOptions CreateClientOptions()
    {
        return new LicenseClientOptions
        {
            AppId = "logion",
            AppVersion = "2.0.0",
            RequiredEntitlement = "logion.run",
            EnableTrial = true,
            ServerUri = new Uri("https://brightlane.example"),
            Issuer = "https://brightlane.example",
        };
    }

    public async Task InitializeAsync(bool startTrialIfFirstLaunch = false)
    {
        // A call during another operation, after success, or on an inert or disposed session
        // returns at once.
        if (_disposed || _initialized || _busy || _client is null) return;
        await RunAsync(async () =>
        {
            LicenseSnapshot snapshot = await _client.InitializeAsync(_shutdown.Token);
            // Set only after the client finishes, so if that call throws, RunAsync catches it and
            // a later InitializeAsync can try again.
            _initialized = true;
            // In these states the stored state is not yet usable, so no trial is started
            // automatically.
            bool keyCanBeReactivated = snapshot.Status is "loading" or "configuration_required" or "storage_error"
                or "clock_rollback" or "clock_invalid";
            if (!startTrialIfFirstLaunch || keyCanBeReactivated)
                return snapshot;
            if (_recordFirstStartup is not null && !await _recordFirstStartup(_shutdown.Token))
                return snapshot;
            // A trial starts only when the client allows one and there is neither an entitlement
            // nor a stored key.
            return snapshot.CanStartTrial && !snapshot.IsEntitled && !snapshot.HasLicenseKey
                ? await _client.StartTrialAsync(_shutdown.Token)
                : snapshot;
        });
    }

    public void Evaluate()
    {
        // Re-publishes the client's current snapshot without a network call, which refreshes the
        // trial day count and offline flag.
        if (_disposed || !_initialized || _client is null) return;
        Publish(_client.GetSnapshot());
    }

    public Task RefreshAsync(bool force = false)
    {
        if (!_initialized || _client is null) return Task.CompletedTask;
        LicenseSnapshot current = _client.GetSnapshot();
        // With no key and one of these statuses there is nothing to refresh, so no operation runs
        // and Busy does not flicker.
        if (!current.HasLicenseKey && current.Status is "unlicensed" or "verification_required")
            return Task.CompletedTask;
        return RunAsync(() => _client.RefreshAsync(force, _shutdown.Token));
    }

    public Task StartTrialAsync() => _initialized && _client is not null
        ? RunAsync(() => _client.StartTrialAsync(_shutdown.Token))
        : Task.CompletedTask;

    public Task ActivateAsync(string key) => _initialized && _client is not null
        ? RunAsync(() => _client.ActivateAsync(key, _shutdown.Token))
        : Task.CompletedTask;

    public Task DeactivateAsync() => _initialized && _client is not null
        ? RunAsync(() => _client.DeactivateAsync(_shutdown.Token))
        : Task.CompletedTask;

    /// <summary>
    /// An accepted operation raises Changed with Busy true before the call and with Busy false in
    /// finally unless disposed meanwhile, and Publish may raise it in between.
    /// </summary>
    private async Task RunAsync(Func<Task<LicenseSnapshot>> action)
    {
        if (_disposed || _busy) return;
        _busy = true;
        View = View with { Busy = true };
        Changed?.Invoke(View);
        try
        {
            Publish(await action());
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
            // Cancellation caused by Dispose is silent, and the finally block clears the busy
            // state without notifying.
            return;
        }
        catch (Exception exception)
        {
            OnDiagnostic($"Operation failed unexpectedly; error={exception.GetType().Name}.");
            // The latest client state is still published, then its message is replaced with a
            // generic one that the final event carries.
            if (_initialized && _client is not null) Publish(_client.GetSnapshot());
            View = View with { Message = "Licensing could not complete. Check your connection or contact Brightlane support." };
        }
        finally
        {
            _busy = false;
            View = View with { Busy = false };
            if (!_disposed) Changed?.Invoke(View);
        }
    }

    private void Publish(LicenseSnapshot snapshot)
    {
        if (_disposed) return;
        string message = snapshot.Status == "installation_limit"
            ? "This license already uses its two installations. Deactivate one before activating here."
            : snapshot.Message;
        bool trial = snapshot.Kind == "trial";
        if (trial && snapshot.IsEntitled && snapshot.LicenseExpiresUtc is DateTimeOffset expiry)
        {
            // Whole days round up and never go below 1. An expiry 36 hours away gives 1.5, shown
            // as "2 days left for trial", and one 2 hours away or already past shows "1 day".
            int days = Math.Max(1, (int)Math.Ceiling((expiry - _clock.GetUtcNow()).TotalDays));
            message = $"{days} {(days == 1 ? "day" : "days")} left for trial";
        }

        LicenseView next = new(
            IsEntitled: snapshot.IsEntitled,
            CanStartTrial: snapshot.CanStartTrial || (!snapshot.HasLicenseKey && snapshot.Status == "verification_required"),
            HasLicenseKey: snapshot.HasLicenseKey,
            Busy: _busy,
            Message: message,
            OfflineUntilUtc: snapshot.OfflineUntilUtc,
            LicenseExpiresUtc: snapshot.LicenseExpiresUtc,
            Available: snapshot.Status is not ("loading" or "configuration_required" or "storage_error"),
            LicensingRequired: true,
            IsOffline: !_internetAvailable(),
            IsTrial: trial,
            TrialExpired: snapshot.Status == "trial_expired",
            ActiveLicenseKey: snapshot.IsEntitled && snapshot.HasLicenseKey && !trial ? _savedLicenseKey?.Invoke() : null);

        // Record equality means an unchanged view raises no event and logs nothing.
        if (next == View) return;
        // Only changes in entitlement or message are logged, not changes in other fields.
        if (next.IsEntitled != View.IsEntitled || next.Message != View.Message)
            OnDiagnostic($"State={(next.IsEntitled ? "allowed" : "blocked")}; {next.Message}");
        View = next;
        Changed?.Invoke(View);
    }

    private void OnDiagnostic(string message) => WriteDiagnostic(_diagnostic, message);

    private static bool InternetAvailable()
    {
        try
        {
            Windows.Networking.Connectivity.ConnectionProfile? profile = Windows.Networking.Connectivity.NetworkInformation.GetInternetConnectionProfile();
            return profile?.GetNetworkConnectivityLevel() == Windows.Networking.Connectivity.NetworkConnectivityLevel.InternetAccess;
        }
        catch (Exception)
        {
            // If the connectivity query throws, the session counts as online, whereas a null
            // profile counts as offline.
            return true;
        }
    }

    private static void WriteDiagnostic(Action<string>? diagnostic, string message)
    {
        // Exceptions from the sink are swallowed so logging cannot fail a licensing operation.
        try
        {
            diagnostic?.Invoke("Licensing: " + message);
        }
        catch (Exception)
        {
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_client is not null)
            _client.Diagnostic -= OnDiagnostic;
        // Cancelling before disposing the token source lets a pending RunAsync see cancellation.
        // The key is cleared from View so the disposed session no longer exposes it.
        _shutdown.Cancel();
        View = View with { ActiveLicenseKey = null };
        _ownedHttp?.Dispose();
        _shutdown.Dispose();
    }
}
