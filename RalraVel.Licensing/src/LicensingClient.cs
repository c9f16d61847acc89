/*
 * Manages one installation's license. It loads protected state from a store and calls an HTTPS
 * licensing server to activate, start a trial, check or deactivate. It then builds a status
 * snapshot by verifying the stored signed receipt against the local clock. Every public operation
 * goes through RunAsync, which runs calls one at a time, loads state once, runs the operation and
 * raises Changed with a fresh snapshot. Operations edit a copy of the state and save it through
 * PersistAsync, which swaps it in only after the save succeeds. Network and receipt failures
 * become a notice and a one-hour backoff rather than exceptions.
 */
using System.Linq;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace RalraVel.Licensing;

/// <summary>
/// State changes happen only inside RunAsync while _gate is held. GetSnapshot can be called from
/// any thread at any time and touches _state and _observedUtc only under _readGate.
/// </summary>
public sealed class LicensingClient
{
    private readonly LicenseClientOptions _options;
    private readonly HttpClient _http;
    private readonly ILicenseStateStore _storage;
    private readonly IReceiptVerifier _verifier;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Null until initialization loads valid state. After that it is only ever replaced by a new
    /// object, never edited in place.
    /// </summary>
    private LicenseState? _state;
    /// <summary>
    /// Set after the first load attempt even when it fails, so a failed load is not retried by
    /// later calls.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Once set, this is never cleared. From then on every operation skips its action and every
    /// snapshot reports storage_error.
    /// </summary>
    private bool _storageFailed;
    /// <summary>
    /// Highest clock reading seen by this process. It is combined with the persisted MaxObservedUtc
    /// to detect a clock moved backwards.
    /// </summary>
    private DateTimeOffset _observedUtc;
    /// <summary>
    /// Transient user-facing message that overrides the stored server message in snapshots. It is
    /// not persisted.
    /// </summary>
    private string? _notice;
    /// <summary>
    /// Serializes whole operations, including their awaits. _readGate below is a plain monitor for
    /// the short synchronous reads and swaps.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly object _readGate = new();
    /// <summary>
    /// Slack for clock drift. It is used both for rollback detection and for not-yet-valid receipt
    /// times.
    /// </summary>
    private static readonly TimeSpan RollbackTolerance = TimeSpan.FromMinutes(5);

    public LicensingClient(
        LicenseClientOptions options,
        HttpClient http,
        ILicenseStateStore storage,
        IReceiptVerifier verifier,
        TimeProvider? clock = null)
    {
        if (string.IsNullOrWhiteSpace(options.AppId) ||
            string.IsNullOrWhiteSpace(options.AppVersion) ||
            string.IsNullOrWhiteSpace(options.RequiredEntitlement))
        {
            throw new ArgumentException("App identity, version and entitlement are required.", nameof(options));
        }
        // RequestAsync builds each endpoint from a path starting with "/", so any path in
        // ServerUri is replaced. Only the scheme, host and port are actually used.
        if (options.ServerUri.Scheme != Uri.UriSchemeHttps ||
            !options.ServerUri.IsAbsoluteUri ||
            !string.IsNullOrEmpty(options.ServerUri.UserInfo) ||
            !string.IsNullOrEmpty(options.ServerUri.Query) ||
            !string.IsNullOrEmpty(options.ServerUri.Fragment))
        {
            throw new ArgumentException("Licensing requires an absolute HTTPS server URL without credentials, query or fragment.", nameof(options));
        }
        _options = options; _http = http; _storage = storage; _verifier = verifier;
        // Every time reading goes through _clock, so a TimeProvider stub controls rollback,
        // backoff and expiry decisions.
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// Raised after every public operation completes. It fires outside the gate on the caller's
    /// context, so a handler may call GetSnapshot or start another operation.
    /// </summary>
    public event Action<LicenseSnapshot>? Changed;
    /// <summary>
    /// Handler exceptions are swallowed by ReportDiagnostic.
    /// </summary>
    public event Action<string>? Diagnostic;

    /// <summary>
    /// Runs no action, so the only effects are loading state once and publishing a snapshot.
    /// </summary>
    public Task<LicenseSnapshot> InitializeAsync(CancellationToken cancellationToken = default)
        => RunAsync(_ => Task.CompletedTask, cancellationToken);

    public Task<LicenseSnapshot> ActivateAsync(string licenseKey, CancellationToken cancellationToken = default)
        => RunAsync(async token =>
        {
            if (!CanContactServer()) return;
            // Keys are stored trimmed and upper-case, and EnsureInitializedAsync rejects a stored
            // key in any other form. For example, " abcd-1234 " becomes "ABCD-1234".
            var key = licenseKey.Trim().ToUpperInvariant();
            // The 256 upper bound matches the stored-key length check done at load.
            if (key.Length is < 8 or > 256 || key.Any(char.IsControl))
            {
                _notice = "Enter a valid license key.";
                return;
            }
            // Re-entering the same key is allowed and simply re-activates it.
            if (!string.IsNullOrEmpty(_state!.LicenseKey) && _state.LicenseKey != key)
            {
                _notice = "Deactivate the current key on this installation before entering a different key.";
                return;
            }
            // The key is saved before the server call, so it stays stored even if the request
            // fails. A later RefreshAsync then sends "check" for it.
            var candidate = Copy(_state);
            candidate.LicenseKey = key;
            candidate.ServerStatus = candidate.ServerMessage = null;
            candidate.NextAttemptUtc = null;
            await PersistAsync(candidate, token);
            // A failed save latches _storageFailed, and the server is not contacted with state
            // that was not saved.
            if (!_storageFailed) await RequestAsync("activate", key, token);
        }, cancellationToken);

    public Task<LicenseSnapshot> StartTrialAsync(CancellationToken cancellationToken = default)
        => RunAsync(async token =>
        {
            // TrialRequested is persisted first. If the request fails, RefreshAsync retries
            // "trials/start" because there is still no key.
            if (!CanContactServer() || !_options.EnableTrial || !string.IsNullOrEmpty(_state!.LicenseKey)) return;
            var candidate = Copy(_state);
            candidate.TrialRequested = true;
            await PersistAsync(candidate, token);
            if (!_storageFailed) await RequestAsync("trials/start", null, token);
        }, cancellationToken);

    public Task<LicenseSnapshot> RefreshAsync(bool force = false, CancellationToken cancellationToken = default)
        => RunAsync(async token =>
        {
            if (!CanContactServer()) return;
            var state = _state!; var snapshot = GetSnapshot();
            // With nothing to check, a copy is still saved so MaxObservedUtc advances on disk.
            if (string.IsNullOrEmpty(state.LicenseKey) && !state.TrialRequested)
            {
                await PersistAsync(Copy(state), token);
                return;
            }
            var now = _clock.GetUtcNow();
            // The && binds tighter than ||, so without force either a pending backoff or an
            // entitled receipt not yet due for refresh skips the network. For example,
            // NextAttemptUtc = now + 30 min skips it. A null NextAttemptUtc compares false.
            if (!force && state.NextAttemptUtc > now || !force && snapshot.IsEntitled && snapshot.RefreshAfterUtc > now)
            {
                await PersistAsync(Copy(state), token);
                return;
            }
            // A state with only a trial request retries "trials/start" with a null key, which
            // leaves licenseKey out of the body.
            await RequestAsync(string.IsNullOrEmpty(state.LicenseKey) ? "trials/start" : "check", state.LicenseKey, token);
        }, cancellationToken);

    public Task<LicenseSnapshot> DeactivateAsync(CancellationToken cancellationToken = default)
        => RunAsync(async token =>
        {
            if (!CanContactServer() || string.IsNullOrEmpty(_state!.LicenseKey)) return;
            await RequestAsync("deactivate", _state.LicenseKey, token);
        }, cancellationToken);

    /// <summary>
    /// The snapshot is recomputed on every call. The checks run in order and the first one that
    /// matches decides the status.
    /// </summary>
    public LicenseSnapshot GetSnapshot()
    {
        lock (_readGate)
        {
            var state = _state;
            var now = _clock.GetUtcNow();
            // The floor is the larger of the persisted and in-memory maxima. It is read before now
            // is folded in, so the current reading cannot raise its own floor.
            var rollbackFloor = state?.MaxObservedUtc > _observedUtc ? state.MaxObservedUtc.Value : _observedUtc;
            if (now > _observedUtc) _observedUtc = now;
            // CanStartTrial needs LicenseKey to be exactly null, and an empty string does not
            // match the pattern.
            var snapshot = new LicenseSnapshot
            {
                Status = "unlicensed",
                Message = "No license is activated on this installation.",
                DeviceId = state?.DeviceId ?? "",
                HasLicenseKey = !string.IsNullOrEmpty(state?.LicenseKey),
                CanStartTrial = _options.EnableTrial && state is { TrialRequested: false, LicenseKey: null }
            };
            if (!_initialized) return snapshot with { Status = "loading", Message = "Loading license status.", CanStartTrial = false };
            if (_storageFailed || state is null) return snapshot with
            {
                Status = "storage_error",
                Message = "License data could not be read or saved. Restore access to the protected license file; it has not been reset.",
                CanStartTrial = false
            };
            if (!_verifier.IsConfigured) return snapshot with
            {
                Status = "configuration_required",
                Message = "Licensing is not configured in this app build. Install a release with RalraVel verification keys.",
                CanStartTrial = false
            };
            // For example, with a floor of 12:00, now = 11:54 gives 11:59 < 12:00 and reports
            // rollback. Now = 11:56 gives 12:01 and passes.
            if (now + RollbackTolerance < rollbackFloor) return snapshot with
            {
                Status = "clock_rollback",
                Message = "Your clock moved backwards. Correct the system clock and check your license online.",
                CanStartTrial = false
            };
            // Without a receipt, the last stored denial status and message are shown. Otherwise it
            // reports verification_required when a key or trial request exists.
            if (string.IsNullOrWhiteSpace(state.ValidationToken))
                return snapshot with
                {
                    Status = state.ServerStatus ?? (state.TrialRequested || snapshot.HasLicenseKey ? "verification_required" : "unlicensed"),
                    Message = _notice ?? state.ServerMessage ?? (state.TrialRequested || snapshot.HasLicenseKey ? "Connect to verify your license or start your trial." : snapshot.Message)
                };
            VerifiedReceipt receipt;
            // Only ReceiptValidationException is turned into a status. Any other exception from
            // Verify propagates to the caller.
            try { receipt = _verifier.Verify(state.ValidationToken, Context(state)); }
            catch (ReceiptValidationException) { return snapshot with
            {
                Status = "receipt_invalid",
                Message = "The stored license receipt could not be verified. Connect and check your license.",
                CanStartTrial = false
            }; }
            snapshot = snapshot with { Kind = receipt.Kind, OfflineUntilUtc = receipt.OfflineUntilUtc,
                LicenseExpiresUtc = receipt.LicenseExpiresUtc,
                RefreshAfterUtc = receipt.RefreshAfterUtc < receipt.IssuedUtc.AddDays(1) ? receipt.IssuedUtc.AddDays(1) : receipt.RefreshAfterUtc,
                CanStartTrial = false };
            if (receipt.Kind == "trial" && !_options.EnableTrial) return snapshot with { Status = "receipt_invalid", Message = "This product does not accept trial receipts." };
            if (receipt.IssuedUtc > now + RollbackTolerance || receipt.NotBeforeUtc > now + RollbackTolerance)
                return snapshot with { Status = "clock_invalid", Message = "The license receipt is not valid yet. Check your system clock." };
            // Expiry counts as reached at exactly the expiry instant.
            if (receipt.LicenseExpiresUtc is not null && receipt.LicenseExpiresUtc.Value <= now)
                return snapshot with
                {
                    Status = receipt.Kind == "trial" ? "trial_expired" : "expired",
                    Message = receipt.Kind == "trial"
                        ? "Your 14-day trial has ended. Activate a license to continue."
                        : "This license has expired."
                };
            // Even an unexpired license stops being entitled once the signed offline window has
            // passed.
            if (receipt.OfflineUntilUtc <= now) return snapshot with { Status = "offline_expired", Message = "Connect to check your license; the verified offline period has ended." };
            return snapshot with
            {
                Status = receipt.Kind == "trial" ? "trial" : "active", IsEntitled = true,
                Message = _notice ?? (receipt.Kind == "trial"
                    ? $"Full trial active until {receipt.LicenseExpiresUtc:yyyy-MM-dd HH:mm} UTC."
                    : "License active on this installation.")
            };
        }
    }

    /// <summary>
    /// If waiting on the gate is cancelled, the call throws before Changed fires. An exception from
    /// the action releases the gate and propagates, and Changed is skipped.
    /// </summary>
    private async Task<LicenseSnapshot> RunAsync(Func<CancellationToken, Task> action, CancellationToken token)
    {
        await _gate.WaitAsync(token);
        LicenseSnapshot result;
        // The action is skipped if initialization latched a storage failure. A snapshot is still
        // returned.
        try { await EnsureInitializedAsync(token); if (!_storageFailed) await action(token); result = GetSnapshot(); }
        finally { _gate.Release(); }
        Changed?.Invoke(result);
        return result;
    }

    private async Task EnsureInitializedAsync(CancellationToken token)
    {
        // No lock is needed because this runs only while _gate is held.
        if (_initialized) return;
        try
        {
            var state = await _storage.LoadAsync(token);
            if (state is null)
            {
                // On first run a random installation id is created and saved immediately, before
                // any server call can use it.
                state = new LicenseState
                {
                    DeviceId = Guid.NewGuid().ToString("D"),
                    MaxObservedUtc = _clock.GetUtcNow()
                };
                await _storage.SaveAsync(state, token);
            }
            // Any failed sanity check lands in the general catch below and latches storage_error.
            // The stored data itself is not altered.
            if (state.Version != 1 || !Guid.TryParse(state.DeviceId, out _) || state.LicenseKey?.Length > 256 ||
                state.ValidationToken?.Length > 16 * 1024 || (state.LicenseKey is { } storedKey && storedKey != storedKey.Trim().ToUpperInvariant()))
                throw new InvalidDataException("Invalid license state.");
            lock (_readGate)
            {
                _state = state;
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (Exception exception)
        {
            _storageFailed = true;
            ReportDiagnostic($"Protected state initialization failed; error={exception.GetType().Name}.");
        }
        // This is not reached when caller cancellation is rethrown, so the next operation tries
        // loading again.
        _initialized = true;
    }

    private bool CanContactServer() => !_storageFailed && _state is not null && _verifier.IsConfigured;

    /// <summary>
    /// Outcomes are recorded in persisted state and _notice rather than thrown. Exceptions escape
    /// only on caller cancellation or exception types outside the filter below.
    /// </summary>
    private async Task RequestAsync(string operation, string? key, CancellationToken token)
    {
        var state = _state!;
        var isDeactivation = operation == "deactivate";
        // Tracks the step reached so the failure diagnostic can say where the request stopped.
        var stage = "transport";
        int? httpStatus = null;
        var started = Stopwatch.StartNew();
        ReportDiagnostic($"{operation}: POST /api/v1/licensing/{operation} started.");
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            // When this timeout fires, the OperationCanceledException arrives with the caller
            // token uncancelled. It is therefore handled below as a "timeout" failure.
            timeout.CancelAfter(TimeSpan.FromSeconds(20));
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_options.ServerUri, $"/api/v1/licensing/{operation}"));
            // licenseKey is omitted when key is null, which is the trial-start case.
            object body = key is null
                ? new { appId = _options.AppId, installationId = state.DeviceId, appVersion = _options.AppVersion }
                : new { appId = _options.AppId, licenseKey = key, installationId = state.DeviceId, appVersion = _options.AppVersion };
            request.Content = JsonContent.Create(body);
            // Reading only the headers lets the body be streamed through the 32 KiB cap below
            // instead of buffered whole.
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            httpStatus = (int)response.StatusCode;
            ReportDiagnostic($"{operation}: HTTP {httpStatus} in {started.ElapsedMilliseconds} ms; " +
                $"clientUtc={_clock.GetUtcNow():O}; serverDateUtc={response.Headers.Date:O}.");
            stage = "http_status";
            // 5xx and 429 are treated as transient failures. Other 4xx responses continue so their
            // JSON denial body can be read.
            if ((int)response.StatusCode >= 500 || response.StatusCode == HttpStatusCode.TooManyRequests)
                throw new HttpRequestException("Licensing service is temporarily unavailable.");
            stage = "response_format";
            // The declared length is checked early. The loop below enforces the same cap when the
            // header is missing or wrong.
            if (response.Content.Headers.ContentLength > 32 * 1024) throw new InvalidDataException("Response too large.");
            using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
            using var bounded = new MemoryStream();
            var buffer = new byte[4096];
            int read;
            while ((read = await stream.ReadAsync(buffer, timeout.Token)) > 0)
            {
                if (bounded.Length + read > 32 * 1024) throw new InvalidDataException("Response too large.");
                bounded.Write(buffer, 0, read);
            }
            var payload = JsonSerializer.Deserialize<ServerResponse>(bounded.ToArray(), new JsonSerializerOptions(JsonSerializerDefaults.Web));
            if (payload?.Valid is null || string.IsNullOrWhiteSpace(payload.Status)) throw new InvalidDataException("Incomplete licensing response.");
            if (isDeactivation)
            {
                // Deactivation counts only with a 2xx status together with status "deactivated".
                if (!response.IsSuccessStatusCode || payload.Status != "deactivated")
                {
                    ReportDiagnostic($"{operation}: server did not confirm deactivation; status={DiagnosticStatus(payload.Status)}.");
                    _notice = "Deactivation was not confirmed. Your local license has been retained."; return;
                }
                var cleared = Copy(state);
                // DeviceId, TrialRequested and MaxObservedUtc are kept. Only the key, receipt,
                // server text and backoff are cleared.
                cleared.LicenseKey = cleared.ValidationToken = cleared.ServerStatus = cleared.ServerMessage = null;
                cleared.NextAttemptUtc = null;
                _notice = "This installation was deactivated. Your installation identity has been retained.";
                await PersistAsync(cleared, token);
                if (!_storageFailed) ReportDiagnostic($"{operation}: confirmed; local key cleared and installation identity retained.");
                return;
            }
            // A denial is accepted from any HTTP status. It drops the receipt, stores the server
            // status and message, and backs off one hour.
            if (payload.Valid == false)
            {
                ReportDiagnostic($"{operation}: authorization denied; status={DiagnosticStatus(payload.Status)}.");
                var denied = Copy(state); denied.ValidationToken = null; denied.ServerStatus = payload.Status;
                denied.ServerMessage = DenialMessage(payload.Status); denied.NextAttemptUtc = _clock.GetUtcNow().AddHours(1); _notice = null;
                await PersistAsync(denied, token); return;
            }
            if (!response.IsSuccessStatusCode || string.IsNullOrWhiteSpace(payload.ValidationToken))
                throw new InvalidDataException("Signed validation receipt is missing.");
            stage = "receipt_verification";
            // Context binds the receipt to this app, installation, key and entitlement. Verify
            // signals rejection with ReceiptValidationException.
            var receipt = _verifier.Verify(payload.ValidationToken, Context(state));
            var receiptTime = _clock.GetUtcNow();
            stage = "receipt_time";
            ReportDiagnostic($"{operation}: receipt signature and identity verified; " +
                $"clientUtc={receiptTime:O}; issuedUtc={receipt.IssuedUtc:O}; notBeforeUtc={receipt.NotBeforeUtc:O}; " +
                $"offlineUntilUtc={receipt.OfflineUntilUtc:O}; licenseExpiresUtc={receipt.LicenseExpiresUtc:O}; " +
                $"startToleranceSeconds={RollbackTolerance.TotalSeconds:0}.");
            // Time checks are repeated at acceptance so a receipt that is not yet valid or already
            // expired is never stored.
            if (receipt.NotBeforeUtc > receiptTime + RollbackTolerance || receipt.IssuedUtc > receiptTime + RollbackTolerance)
                throw new ReceiptValidationException("Server returned a receipt that is not valid yet.", ReceiptFailure.NotYetValid);
            if (receipt.OfflineUntilUtc <= receiptTime || receipt.LicenseExpiresUtc is not null && receipt.LicenseExpiresUtc <= receiptTime)
                throw new ReceiptValidationException("Server returned an expired receipt.", ReceiptFailure.Expired);
            if (receipt.Kind == "trial" && !_options.EnableTrial)
                throw new ReceiptValidationException("This product does not accept trial receipts.", ReceiptFailure.TrialNotSupported);
            // The stored receipt is replaced only here. On any failure above, the previous receipt
            // stays usable.
            var candidate = Copy(state);
            candidate.ValidationToken = payload.ValidationToken;
            candidate.ServerStatus = candidate.ServerMessage = null;
            candidate.NextAttemptUtc = null;
            _notice = null; await PersistAsync(candidate, token);
            if (!_storageFailed) ReportDiagnostic($"{operation}: receipt accepted and protected state saved.");
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException
            or JsonException or InvalidDataException or ReceiptValidationException or IOException)
        {
            var reason = exception switch
            {
                ReceiptValidationException failure => failure.Failure.ToString(),
                HttpRequestException httpFailure => httpFailure.HttpRequestError.ToString(),
                OperationCanceledException => "timeout",
                _ => "unexpected_response"
            };
            ReportDiagnostic($"{operation}: failed at {stage}; HTTP={httpStatus?.ToString() ?? "none"}; " +
                $"error={exception.GetType().Name}; reason={reason}; elapsedMs={started.ElapsedMilliseconds}. " +
                "Automatic retry backs off for one hour; manual refresh can retry now.");
            // A failure keeps the existing receipt and server text and only pushes the automatic
            // retry an hour out.
            var failed = Copy(state);
            failed.NextAttemptUtc = _clock.GetUtcNow().AddHours(1);
            // The conditions are tested in order. For example, a timeout has no HTTP status, so it
            // falls through to the last message.
            _notice = isDeactivation
                ? "Deactivation could not be confirmed. Your local license has been retained."
                : exception is ReceiptValidationException { Failure: ReceiptFailure.NotYetValid }
                    ? "The license server and this PC disagree on the time. Sync the Windows clock, then check your license again."
                    : exception is ReceiptValidationException { Failure: ReceiptFailure.UntrustedSigningKey }
                        ? "The server's signing key is not trusted by this app version. Install the latest release or contact RalraVel support."
                    : exception is ReceiptValidationException
                        ? "The server's license receipt could not be verified. Check the licensing log or contact RalraVel support."
                    : httpStatus >= 400
                        ? $"The licensing server returned HTTP {httpStatus}. Check the licensing log or try again later."
                        : exception is JsonException or InvalidDataException
                            ? "The licensing server returned an unexpected response. Check the licensing log or contact RalraVel support."
                        : "Online verification is unavailable. An existing verified receipt remains usable until its signed deadline.";
            await PersistAsync(failed, token);
        }
    }

    /// <summary>
    /// The candidate's MaxObservedUtc is raised to at least the highest time seen, so the rollback
    /// floor survives restarts. _state changes only after a successful save. A failed save latches
    /// _storageFailed and keeps the old state.
    /// </summary>
    private async Task PersistAsync(LicenseState candidate, CancellationToken token)
    {
        lock (_readGate)
        {
            var now = _clock.GetUtcNow();
            if (now > _observedUtc) _observedUtc = now;
            if (candidate.MaxObservedUtc is null || candidate.MaxObservedUtc < _observedUtc)
                candidate.MaxObservedUtc = _observedUtc;
        }
        try
        {
            await _storage.SaveAsync(candidate, token);
            lock (_readGate)
            {
                _state = candidate;
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (Exception exception)
        {
            _storageFailed = true;
            ReportDiagnostic($"Protected state save failed; error={exception.GetType().Name}.");
        }
    }

    private void ReportDiagnostic(string message)
    {
        try { Diagnostic?.Invoke(message); }
        catch (Exception) { }
    }

    /// <summary>
    /// Only this fixed set of server statuses is written to diagnostics. Any other string is logged
    /// as "unrecognized".
    /// </summary>
    private static string DiagnosticStatus(string? status) => status switch
    {
        "active" or "trial" or "deactivated" or "invalid_request" or "invalid_license" or "not_activated"
            or "trial_expired" or "wrong_product" or "revoked" or "expired" or "device_limit"
            or "app_mismatch" or "activation_limit" or "installation_limit" => status,
        _ => "unrecognized"
    };

    private ReceiptContext Context(LicenseState state)
        => new(_options.Issuer, _options.AppId, state.DeviceId, state.LicenseKey, _options.RequiredEntitlement);

    /// <summary>
    /// Member-wise copy, so a candidate can be edited and saved without touching the published
    /// _state until PersistAsync swaps it in.
    /// </summary>
    private static LicenseState Copy(LicenseState source) => new()
    {
        Version = source.Version, DeviceId = source.DeviceId,
        LicenseKey = source.LicenseKey, ValidationToken = source.ValidationToken,
        TrialRequested = source.TrialRequested, MaxObservedUtc = source.MaxObservedUtc,
        NextAttemptUtc = source.NextAttemptUtc, ServerStatus = source.ServerStatus,
        ServerMessage = source.ServerMessage
    };

    /// <summary>
    /// Turns a denial status into the message stored as ServerMessage. Unlisted statuses get the
    /// generic text.
    /// </summary>
    private static string DenialMessage(string? status) => status switch
    {
        "trial_expired" => "Your 14-day trial has ended. Activate a license to continue.",
        "revoked" => "This license has been revoked. Contact RalraVel support.",
        "expired" => "This license has expired.",
        "device_limit" or "activation_limit" => "This license already uses its two installations. Deactivate one before activating here.",
        "wrong_product" or "app_mismatch" => "This key belongs to a different product.",
        _ => "The server did not authorize this license. Check your key or contact RalraVel support."
    };

    /// <summary>
    /// Nullable members let a missing Valid or Status be detected and rejected as an incomplete
    /// response.
    /// </summary>
    private sealed class ServerResponse
    {
        public bool? Valid { get; set; }
        public string? Status { get; set; }
        public string? ValidationToken { get; set; }
    }
}

/// <summary>
/// A null result from LoadAsync means nothing is stored yet, which triggers creation of a fresh
/// installation identity.
/// </summary>
public interface ILicenseStateStore
{
    Task<LicenseState?> LoadAsync(CancellationToken cancellationToken);
    Task SaveAsync(LicenseState state, CancellationToken cancellationToken);
}

/// <summary>
/// When IsConfigured is false, all server contact is blocked and snapshots report
/// configuration_required.
/// </summary>
public interface IReceiptVerifier
{
    bool IsConfigured { get; }
    VerifiedReceipt Verify(string token, ReceiptContext context);
}
