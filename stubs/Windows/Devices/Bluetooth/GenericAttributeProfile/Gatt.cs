// Stand-in for WinRT Windows.Devices.Bluetooth.GenericAttributeProfile: the GATT session, the
// Battery service (180F) and its Battery Level characteristic (2A19), answered from the simulated
// dialpads (stubs/Dialpad). An uncached read returns the dialpad's current level from its file.
using LogiOn.Stubs;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.GenericAttributeProfile;

public enum GattCommunicationStatus { Success, Unreachable, ProtocolError, AccessDenied }

public enum GattSessionStatus { Closed, Active }

[Flags]
public enum GattCharacteristicProperties : uint { None = 0, Read = 2 }

public static class GattServiceUuids
{
    public static Guid Battery { get; } = new("0000180f-0000-1000-8000-00805f9b34fb");
}

public static class GattCharacteristicUuids
{
    public static Guid BatteryLevel { get; } = new("00002a19-0000-1000-8000-00805f9b34fb");
}

public sealed class GattDeviceServicesResult(GattCommunicationStatus status, IReadOnlyList<GattDeviceService> services)
{
    public GattCommunicationStatus Status { get; } = status;
    public byte? ProtocolError => null;
    public IReadOnlyList<GattDeviceService> Services { get; } = services;
}

public sealed class GattCharacteristicsResult(GattCommunicationStatus status, IReadOnlyList<GattCharacteristic> characteristics)
{
    public GattCommunicationStatus Status { get; } = status;
    public byte? ProtocolError => null;
    public IReadOnlyList<GattCharacteristic> Characteristics { get; } = characteristics;
}

public sealed class GattReadResult(GattCommunicationStatus status, IBuffer? value)
{
    public GattCommunicationStatus Status { get; } = status;
    public byte? ProtocolError => null;
    public IBuffer? Value { get; } = value;
}

public sealed class GattDeviceService(string deviceId) : IDisposable
{
    public Task<GattCharacteristicsResult> GetCharacteristicsForUuidAsync(Guid characteristicUuid, BluetoothCacheMode cacheMode) =>
        Task.FromResult(SimulatedDialpads.FindByBluetoothId(deviceId) is null or { Asleep: true }
            ? new GattCharacteristicsResult(GattCommunicationStatus.Unreachable, [])
            : new GattCharacteristicsResult(
                GattCommunicationStatus.Success,
                characteristicUuid == GattCharacteristicUuids.BatteryLevel ? [new GattCharacteristic(deviceId)] : []));

    public void Dispose()
    {
    }
}

public sealed class GattCharacteristic(string deviceId)
{
    /// <summary>
    /// Fixed at Read in this stub, whereas Windows reports the properties the device declares.
    /// </summary>
    public GattCharacteristicProperties CharacteristicProperties => GattCharacteristicProperties.Read;

    /// <summary>
    /// The cache mode is ignored in this stub: every read goes to the dialpad's file, so an asleep
    /// dialpad gives Unreachable even for a Cached read, which Windows can answer from its cache.
    /// </summary>
    public Task<GattReadResult> ReadValueAsync(BluetoothCacheMode cacheMode) =>
        Task.FromResult(SimulatedDialpads.FindByBluetoothId(deviceId) is { Asleep: false, BatteryLevel: { } level }
            ? new GattReadResult(GattCommunicationStatus.Success, new ArrayBuffer([(byte)level]))
            : new GattReadResult(GattCommunicationStatus.Unreachable, null));
}

/// <summary>Windows holds the link while MaintainConnection is set; the session is active while the dialpad is connected.</summary>
public sealed class GattSession(BluetoothDeviceId deviceId) : IDisposable
{
    public bool CanMaintainConnection => true;

    public bool MaintainConnection { get; set; }

    public GattSessionStatus SessionStatus =>
        SimulatedDialpads.FindByBluetoothId(deviceId.Id) is { Connected: true, Asleep: false }
            ? GattSessionStatus.Active
            : GattSessionStatus.Closed;

    public static Task<GattSession?> FromDeviceIdAsync(BluetoothDeviceId deviceId) =>
        Task.FromResult(SimulatedDialpads.FindByBluetoothId(deviceId.Id) is null ? null : new GattSession(deviceId));

    public void Dispose() => MaintainConnection = false;
}
