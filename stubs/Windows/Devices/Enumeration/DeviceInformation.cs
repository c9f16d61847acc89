// Stand-in for WinRT Windows.Devices.Enumeration: the simulated dialpads (stubs/Dialpad) as
// Bluetooth LE association endpoints. FindAllAsync understands the selector made by
// BluetoothLEDevice.GetDeviceSelectorFromPairingState; the only extra property is the container ID.
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using LogiOn.Stubs;
using Windows.Devices.Bluetooth;

namespace Windows.Devices.Enumeration;

/// <summary>
/// Only two WinRT kinds exist in this stub, keeping their Windows values; Windows has more, such as
/// DeviceInterface.
/// </summary>
public enum DeviceInformationKind { Unknown = 0, AssociationEndpoint = 5 }

public sealed class DeviceInformationPairing(bool isPaired)
{
    public bool IsPaired { get; } = isPaired;
}

public sealed class DeviceInformationCollection(IList<DeviceInformation> devices) : ReadOnlyCollection<DeviceInformation>(devices);

public sealed class DeviceInformation
{
    private const string ContainerIdProperty = "System.Devices.Aep.ContainerId";

    private DeviceInformation(SimulatedDialpad dialpad, IEnumerable<string> properties)
    {
        Id = dialpad.BluetoothId;
        Name = dialpad.Name;
        Pairing = new DeviceInformationPairing(dialpad.Paired);
        Properties = properties.Contains(ContainerIdProperty) && dialpad.ContainerId is { } container
            ? new Dictionary<string, object?> { [ContainerIdProperty] = container }
            : new Dictionary<string, object?>();
    }

    public string Id { get; }
    public string Name { get; }
    public DeviceInformationPairing Pairing { get; }
    public IReadOnlyDictionary<string, object?> Properties { get; }

    /// <summary>Only Bluetooth LE endpoint selectors match anything; the pairing clause, when present, filters.</summary>
    public static Task<DeviceInformationCollection> FindAllAsync(string aqsFilter, IEnumerable<string> additionalProperties, DeviceInformationKind kind)
    {
        // Windows parses the AQS filter; this stub only looks for the exact clause text that
        // GetDeviceSelectorFromPairingState writes.
        var paired = aqsFilter.Contains(BluetoothLEDevice.PairedClause + "True") ? true
            : aqsFilter.Contains(BluetoothLEDevice.PairedClause + "False") ? false
            : (bool?)null;
        var matches = kind == DeviceInformationKind.AssociationEndpoint && aqsFilter.Contains(BluetoothLEDevice.ProtocolClause)
            ? SimulatedDialpads.Load().Where(dialpad => paired is null || dialpad.Paired == paired)
                .Select(dialpad => new DeviceInformation(dialpad, additionalProperties)).ToList()
            : [];
        return Task.FromResult(new DeviceInformationCollection(matches));
    }

    /// <summary>Like Windows, an unknown ID fails with "Element not found".</summary>
    public static Task<DeviceInformation> CreateFromIdAsync(string deviceId, IEnumerable<string> additionalProperties, DeviceInformationKind kind) =>
        Task.FromResult(SimulatedDialpads.FindByBluetoothId(deviceId) is { } dialpad
            ? new DeviceInformation(dialpad, additionalProperties)
            : throw new COMException("Element not found.", unchecked((int)0x80070490)));
}
