// Stand-in for WinRT Windows.Devices.Bluetooth (BluetoothLEDevice and the types it returns),
// answered from the simulated dialpads (stubs/Dialpad). Only the members LogiOn calls.
using LogiOn.Stubs;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace Windows.Devices.Bluetooth;

public enum BluetoothCacheMode { Cached, Uncached }

public enum BluetoothConnectionStatus { Disconnected, Connected }

public sealed class BluetoothDeviceId(string id)
{
    public string Id { get; } = id;
}

public sealed class BluetoothLEDevice : IDisposable
{
    /// <summary>The AQS protocol ID of Bluetooth LE association endpoints.</summary>
    internal const string ProtocolClause = "System.Devices.Aep.ProtocolId:=\"{bb7bb05e-5972-42b5-94fc-76eaa7084d49}\"";
    internal const string PairedClause = "System.Devices.Aep.IsPaired:=System.StructuredQueryType.Boolean#";

    private BluetoothLEDevice(string id) => BluetoothDeviceId = new BluetoothDeviceId(id);

    public BluetoothDeviceId BluetoothDeviceId { get; }

    /// <summary>Read live: an asleep dialpad has dropped its link.</summary>
    public BluetoothConnectionStatus ConnectionStatus =>
        SimulatedDialpads.FindByBluetoothId(BluetoothDeviceId.Id) is { Connected: true, Asleep: false }
            ? BluetoothConnectionStatus.Connected
            : BluetoothConnectionStatus.Disconnected;

    public static string GetDeviceSelectorFromPairingState(bool pairingState) =>
        $"{ProtocolClause} AND {PairedClause}{(pairingState ? "True" : "False")}";

    public static Task<BluetoothLEDevice?> FromIdAsync(string deviceId) =>
        Task.FromResult(SimulatedDialpads.FindByBluetoothId(deviceId) is null ? null : new BluetoothLEDevice(deviceId));

    /// <summary>The dialpad must answer: asleep it is unreachable; without a battery level it has no Battery service.</summary>
    public Task<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid serviceUuid, BluetoothCacheMode cacheMode)
    {
        var dialpad = SimulatedDialpads.FindByBluetoothId(BluetoothDeviceId.Id);
        if (dialpad is null or { Asleep: true })
            return Task.FromResult(new GattDeviceServicesResult(GattCommunicationStatus.Unreachable, []));
        return Task.FromResult(new GattDeviceServicesResult(
            GattCommunicationStatus.Success,
            serviceUuid == GattServiceUuids.Battery && dialpad.BatteryLevel is not null
                ? [new GattDeviceService(BluetoothDeviceId.Id)]
                : []));
    }

    public void Dispose()
    {
    }
}
