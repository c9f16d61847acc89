/*
 * Finds the dialpad's container id, from the saved Bluetooth device when a Bluetooth technique is
 * preferred or else from the single pingable HID container, and reads the cached battery level for
 * it; it returns null whenever no container can be pinned down.
 */
using LogiOn.Core;
using Windows.Devices.Enumeration;

namespace LogiOn.Hardware;

public static class WindowsBatteryReader
{
    public static async Task<BatteryReading?> ReadAsync(AppSettings settings)
    {
        Guid? container = null;
        // A saved id that is no longer among the discovered dialpads, or has no parsable
        // container, gives null rather than falling back to HID.
        if (settings.PreferredTechnique != TechniqueKind.HidPing && settings.BluetoothDeviceId is { } id)
        {
            var found = (await BluetoothDiscovery.GetDialpadsAsync()).Any(x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
            if (!found) return null;
            var paired = await DeviceInformation.CreateFromIdAsync(id, ["System.Devices.Aep.ContainerId"], DeviceInformationKind.AssociationEndpoint);
            if (paired.Properties.TryGetValue("System.Devices.Aep.ContainerId", out var rawContainer) &&
                Guid.TryParse(rawContainer?.ToString(), out var parsedContainer))
                container = parsedContainer;
            if (container is null) return null;
        }
        // HID enumeration is synchronous, so it runs on the thread pool.
        return await Task.Run(() =>
        {
            // Reached with a null container only when the Bluetooth branch was skipped; the HID
            // fallback succeeds only if all pingable interfaces resolve to one container.
            container ??= HidDeviceSelection.TryGetSingleContainer(
                HidNative.EnumerateDialpads(CancellationToken.None).Where(x => x.CanPing).Select(x => x.ContainerId),
                null, out var hid, out _) ? hid : null;
            if (container is null) return null;
            return HidNative.ReadCachedBattery(container.Value);
        });
    }
}
