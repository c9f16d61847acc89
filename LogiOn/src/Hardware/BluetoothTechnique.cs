using System.Linq;
using System.Threading;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;
using LogiOn.Core;

namespace LogiOn.Hardware;

/// <summary>
/// Polls a Bluetooth LE dialpad once per tick. Depending on the two constructor flags, each tick
/// holds the Windows connection open, reads the battery level, or both. The device, session,
/// service and characteristic handles are kept between ticks and are reused while the same device
/// stays selected. Any failure releases all of them, so the next tick opens everything again from
/// the start.
/// </summary>
public sealed class BluetoothTechnique : IKeepAwakeTechnique, IAsyncDisposable
{
    /// <summary>
    /// A one-slot gate that lets only one TickAsync or DisposeAsync at a time open, use or release
    /// the shared handles.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Cancelled by the first DisposeAsync so that a tick waiting on the gate or inside a Windows
    /// call stops early.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    private readonly bool _maintainConnection;
    private readonly bool _readBattery;
    private readonly string? _requestedDeviceId;
    private readonly CancellationToken _stopToken;
    private BluetoothLEDevice? _device;
    private GattSession? _session;
    private GattDeviceService? _batteryService;
    private GattCharacteristic? _batteryCharacteristic;
    private string? _openedDeviceId;
    private string? _deviceName;
    /// <summary>
    /// Kept as an int so Interlocked.Exchange can set it exactly once; TickAsync reads it without
    /// taking the gate.
    /// </summary>
    private int _disposeRequested;
    /// <summary>
    /// Read and written only while the gate is held; it makes a second DisposeAsync do nothing.
    /// </summary>
    private bool _disposed;

    public BluetoothTechnique(
        bool maintainConnection,
        bool readBattery,
        string? deviceId = null)
    {
        _maintainConnection = maintainConnection;
        _readBattery = readBattery;
        // A blank or whitespace-only ID counts as no choice, so the tick falls back to automatic
        // selection.
        _requestedDeviceId = string.IsNullOrWhiteSpace(deviceId) ? null : deviceId;
        // The token is stored once here because reading _stop.Token after DisposeAsync has
        // disposed the source would throw.
        _stopToken = _stop.Token;
    }

    public async Task<ProbeResult> TickAsync(CancellationToken cancellationToken)
    {
        // Fails before waiting on the gate, so a disposed instance never queues behind a running
        // tick.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposeRequested) != 0, this);
        using var probe = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            _stopToken);
        await _gate.WaitAsync(probe.Token);
        try
        {
            // Checked again because cancellation may have arrived while the tick was waiting for
            // the gate.
            probe.Token.ThrowIfCancellationRequested();
            // If the tick is cancelled partway, this turns off the connection hold right away
            // instead of waiting for the current await to finish. The registration is removed when
            // the tick ends, so it cannot fire later.
            using var registration = probe.Token.Register(ReleaseConnectionHold);
            // With neither option selected, the tick reports failure and leaves every handle
            // untouched.
            if (!_maintainConnection && !_readBattery)
            {
                return new ProbeResult(
                    false,
                    "No Bluetooth technique selected.",
                    "",
                    null);
            }

            // The paired list is fetched again on every tick, so an unpaired or re-paired dialpad
            // is noticed on the next poll.
            var devices = await BluetoothDiscovery.GetDialpadsAsync();
            probe.Token.ThrowIfCancellationRequested();
            BluetoothDialpad? device;
            // A saved ID must match a paired device, ignoring case. Without one, a device is
            // chosen only when exactly one is paired. For example, two paired dialpads give "Found
            // 2 paired dialpads" with Searching false, and no GATT request is sent.
            if (_requestedDeviceId is not null)
            {
                device = devices.FirstOrDefault(candidate =>
                    candidate.Id.Equals(_requestedDeviceId, StringComparison.OrdinalIgnoreCase));
                if (device is null)
                {
                    return FailAndReset(
                        "Selected Bluetooth dialpad is unavailable.",
                        "The saved device ID is not among the currently paired MX Creative " +
                        "Dialpads. Select a paired dialpad again; no GATT request was sent.",
                        searching: true);
                }
            }
            else if (devices.Count == 0)
            {
                return FailAndReset(
                    "No paired Bluetooth dialpad found.",
                    "Pair the MX Creative Dialpad in Windows Bluetooth settings. Logi Bolt " +
                    "connections require a receiver technique.",
                    searching: true);
            }
            else if (devices.Count > 1)
            {
                return FailAndReset(
                    "Select a Bluetooth dialpad first.",
                    $"Found {devices.Count} paired dialpads. Automatic selection is disabled " +
                    "when more than one is present; no GATT request was sent.");
            }
            else
            {
                device = devices[0];
            }

            // The device is opened again only when nothing is open or the chosen ID differs from
            // the open one. ResetConnection first frees the old session, service and device.
            if (_device is null || !device.Id.Equals(
                    _openedDeviceId,
                    StringComparison.OrdinalIgnoreCase))
            {
                ResetConnection();
                probe.Token.ThrowIfCancellationRequested();
                _device = await BluetoothLEDevice.FromIdAsync(device.Id);
                probe.Token.ThrowIfCancellationRequested();
                if (_device is null)
                {
                    return FailAndReset(
                        "Windows could not open the Bluetooth dialpad.",
                        "Check that Bluetooth is enabled and device access is allowed. " +
                        "No battery read was attempted.");
                }
                // The ID is stored only after a successful open, so a failed open leaves it null
                // and the next tick tries again.
                _openedDeviceId = device.Id;
                _deviceName = device.Name;
            }

            var openDevice = _device;
            if (_maintainConnection)
            {
                // The session is created once and then reused on later ticks. A null result resets
                // everything.
                if (_session is null)
                {
                    probe.Token.ThrowIfCancellationRequested();
                    _session = await GattSession.FromDeviceIdAsync(openDevice.BluetoothDeviceId);
                    probe.Token.ThrowIfCancellationRequested();
                    if (_session is null)
                    {
                        return FailAndReset(
                            "Windows could not create a Bluetooth session.");
                    }
                }

                if (!_session.CanMaintainConnection)
                {
                    return FailAndReset(
                        "Bluetooth connection hold is unavailable.",
                        "Windows reports that this session cannot maintain its connection.");
                }
                probe.Token.ThrowIfCancellationRequested();
                // The hold is set again on every tick, which turns it back on after
                // ReleaseConnectionHold has turned it off.
                _session.MaintainConnection = true;
                probe.Token.ThrowIfCancellationRequested();
            }

            if (_readBattery)
            {
                // A null result means the cached characteristic is ready. Any other result is sent
                // through FailAndReset so the cached handles are dropped, including in the
                // no-service case, which does not reset by itself.
                var batteryFailure = await EnsureBatteryCharacteristicAsync(
                    openDevice,
                    probe.Token);
                if (batteryFailure is not null)
                {
                    return FailAndReset(
                        batteryFailure.Summary,
                        batteryFailure.Details,
                        batteryFailure.Searching);
                }

                probe.Token.ThrowIfCancellationRequested();
                // An uncached read goes to the device, so a success shows real communication
                // rather than a value Windows had stored.
                var result = await _batteryCharacteristic!
                    .ReadValueAsync(BluetoothCacheMode.Uncached);
                probe.Token.ThrowIfCancellationRequested();
                if (result.Status != GattCommunicationStatus.Success)
                {
                    return CommunicationFailure("Battery read", result.Status, result.ProtocolError);
                }
                if (result.Value is null || result.Value.Length != 1)
                {
                    return FailAndReset(
                        "Battery read returned an invalid value.",
                        $"Expected the one-byte Bluetooth Battery Level characteristic; " +
                        $"received {result.Value?.Length ?? 0} bytes.");
                }

                using var reader = DataReader.FromBuffer(result.Value);
                var percentage = reader.ReadByte();
                // The single byte can hold 0–255, and only 0–100 is accepted. For example, 100
                // passes and 101 fails.
                if (percentage > 100)
                {
                    return FailAndReset(
                        "Battery read returned an invalid percentage.",
                        $"The device returned {percentage}; valid Battery Level values are 0 " +
                        "through 100.");
                }

                return new ProbeResult(
                    true,
                    $"Battery response received: {percentage}%.",
                    "Uncached GATT read from " + _deviceName + ". " +
                        (_maintainConnection
                            ? "Windows connection hold is enabled. "
                            : "") +
                        "A response confirms communication, not that firmware sleep is disabled.",
                    percentage);
            }

            // This point is reached only when the hold is on and battery reading is off. Success
            // needs the device to report Connected and the session to report Active.
            probe.Token.ThrowIfCancellationRequested();
            var connected = openDevice.ConnectionStatus == BluetoothConnectionStatus.Connected &&
                _session?.SessionStatus == GattSessionStatus.Active;
            return connected
                ? new ProbeResult(
                    true,
                    "Bluetooth connection is active.",
                    $"Windows is maintaining the connection to {_deviceName}. This does not " +
                    "confirm that the dialpad's firmware sleep timer is disabled.")
                : new ProbeResult(
                    false,
                    "Waiting for the Bluetooth connection.",
                    "Connection hold is requested. Windows will connect when the dialpad is " +
                    "available. No active connection has been confirmed yet.",
                    Searching: true);
        }
        catch (OperationCanceledException)
        {
            // Drops every handle before passing the cancellation on, so no half-open state
            // survives.
            ResetConnection();
            throw;
        }
        catch (Exception exception)
        {
            ResetConnection();
            // If cancellation was also requested, the caller gets cancellation instead of a
            // failure result.
            probe.Token.ThrowIfCancellationRequested();
            return new ProbeResult(
                false,
                "Bluetooth operation failed.",
                $"{exception.GetType().Name} (0x{exception.HResult:X8}): {exception.Message}",
                Searching: DeviceAvailability.IsUnavailable(exception));
        }
        finally
        {
            // Released on every exit path, including returns and exceptions.
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns null at once when a characteristic is already cached. Otherwise it keeps the first
    /// Battery service found and then the first readable Battery Level characteristic in it. It
    /// returns a failure result when a step fails.
    /// </summary>
    private async Task<ProbeResult?> EnsureBatteryCharacteristicAsync(
        BluetoothLEDevice device,
        CancellationToken token)
    {
        if (_batteryCharacteristic is not null)
        {
            return null;
        }

        token.ThrowIfCancellationRequested();
        var servicesResult = await device.GetGattServicesForUuidAsync(
            GattServiceUuids.Battery,
            BluetoothCacheMode.Uncached);
        // The services are copied into an array so the finally block can walk and dispose them.
        var services = servicesResult.Services.ToArray();
        try
        {
            token.ThrowIfCancellationRequested();
            if (servicesResult.Status != GattCommunicationStatus.Success)
            {
                return CommunicationFailure(
                    "Battery service discovery",
                    servicesResult.Status,
                    servicesResult.ProtocolError);
            }
            if (services.Length == 0)
            {
                return new ProbeResult(
                    false,
                    "Battery service is unavailable.",
                    "This dialpad does not expose an accessible standard Bluetooth Battery " +
                    "Service (180F). Try connection hold alone.");
            }

            _batteryService = services[0];
        }
        finally
        {
            // Disposes every service that was not kept. This covers all of them when the status
            // check fails, the list is empty, or cancellation is thrown.
            foreach (var service in services)
            {
                if (!ReferenceEquals(service, _batteryService))
                {
                    TryDispose(service);
                }
            }
        }

        token.ThrowIfCancellationRequested();
        var characteristicsResult = await _batteryService!
            .GetCharacteristicsForUuidAsync(
                GattCharacteristicUuids.BatteryLevel,
                BluetoothCacheMode.Uncached);
        token.ThrowIfCancellationRequested();
        if (characteristicsResult.Status != GattCommunicationStatus.Success)
        {
            return CommunicationFailure(
                "Battery characteristic discovery",
                characteristicsResult.Status,
                characteristicsResult.ProtocolError);
        }

        // Only a characteristic with the Read flag is chosen; no other characteristic is read or
        // written.
        _batteryCharacteristic = characteristicsResult.Characteristics.FirstOrDefault(
            characteristic => characteristic.CharacteristicProperties.HasFlag(
                GattCharacteristicProperties.Read));
        return _batteryCharacteristic is null
            ? new ProbeResult(
                false,
                "Battery level is not readable.",
                "No readable standard Battery Level characteristic (2A19) was found. " +
                "No arbitrary characteristic was read or written. Try connection hold alone.")
            : null;
    }

    /// <summary>
    /// Turns a GATT status into readable text, adds any ATT error code as two upper-case hex
    /// digits, and resets the connection. Only Unreachable marks the result as Searching, because
    /// only that status hints that the device may come back.
    /// </summary>
    private ProbeResult CommunicationFailure(
        string operation,
        GattCommunicationStatus status,
        byte? protocolError)
    {
        var message = status switch
        {
            GattCommunicationStatus.Unreachable =>
                "The device is switched off, out of range, sleeping, or the connection is " +
                "unavailable. Its resources were released; the next attempt will discover " +
                "it again.",
            GattCommunicationStatus.AccessDenied =>
                "Windows denied access. Check Bluetooth/device permissions. The app will not " +
                "replace drivers or bypass device access restrictions.",
            GattCommunicationStatus.ProtocolError =>
                "The device reported a GATT protocol error.",
            _ => "Windows did not complete the GATT request successfully."
        };
        if (protocolError is not null)
        {
            message += $" ATT error: 0x{protocolError:X2}.";
        }

        return FailAndReset(
            $"{operation} failed: {status}.",
            message,
            searching: status == GattCommunicationStatus.Unreachable);
    }

    /// <summary>
    /// Failure paths in TickAsync go through here, so the next tick rebuilds the connection from
    /// scratch.
    /// </summary>
    private ProbeResult FailAndReset(string summary, string details = "", bool searching = false)
    {
        ResetConnection();
        return new ProbeResult(false, summary, details, Searching: searching);
    }

    /// <summary>
    /// May run from a cancellation callback on another thread, so the session is read with Volatile
    /// and only the hold is turned off. Disposing the session is left to code that holds the gate.
    /// </summary>
    private void ReleaseConnectionHold()
    {
        var session = Volatile.Read(ref _session);
        if (session is not null)
        {
            TryReleaseHold(session);
        }
    }

    /// <summary>
    /// Errors are ignored because this runs inside callbacks and cleanup, where an exception would
    /// hide the real result.
    /// </summary>
    private static void TryReleaseHold(GattSession session)
    {
        try
        {
            session.MaintainConnection = false;
        }
        catch (Exception)
        {
        }
    }

    private void ResetConnection()
    {
        // Taking the session atomically means a concurrent ReleaseConnectionHold sees either the
        // old session or null, never a disposed replacement.
        var session = Interlocked.Exchange(ref _session, null);
        if (session is not null)
        {
            TryReleaseHold(session);
        }

        // Every field is cleared before anything is disposed. The handles are then disposed in
        // order: service, session, device.
        _batteryCharacteristic = null;
        var batteryService = _batteryService;
        _batteryService = null;
        var device = _device;
        _device = null;
        _openedDeviceId = null;
        _deviceName = null;
        TryDispose(batteryService);
        TryDispose(session);
        TryDispose(device);
    }

    /// <summary>
    /// Dispose errors are ignored so one failing handle does not stop the others from being
    /// released.
    /// </summary>
    private static void TryDispose(IDisposable? resource)
    {
        try
        {
            resource?.Dispose();
        }
        catch (Exception)
        {
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call cancels running ticks and turns off the hold at once. Every call
        // then waits for the gate, so cleanup never overlaps a tick.
        if (Interlocked.Exchange(ref _disposeRequested, 1) == 0)
        {
            _stop.Cancel();
            ReleaseConnectionHold();
        }
        await _gate.WaitAsync();
        try
        {
            if (_disposed)
            {
                return;
            }

            ResetConnection();
            _disposed = true;
            // The source is disposed last, once, under the gate; the token cached at construction
            // keeps TickAsync from reading it afterward.
            _stop.Dispose();
        }
        finally
        {
            _gate.Release();
        }
    }
}

/// <summary>
/// An IOException that carries only a message.
/// </summary>
internal sealed class DeviceUnavailableException : IOException
{
    public DeviceUnavailableException(string message)
        : base(message)
    {
    }
}
