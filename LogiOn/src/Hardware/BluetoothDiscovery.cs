/*
 * Finds paired Bluetooth LE dialpads that Windows knows about and reports them as text.
 * GetDialpadsAsync asks Windows for paired association endpoints, keeps those whose names pass
 * IsDialpadName, and returns a de-duplicated, sorted array. DescribeDevicesAsync turns that array
 * into a user-facing message. No connection is ever opened to a device.
 */
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;

namespace LogiOn.Hardware;

public sealed record BluetoothDialpad(string Id, string Name);

public static class BluetoothDiscovery
{
    public static bool IsDialpadName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        // Splitting with a null separator breaks on any whitespace and drops empty entries, so
        // tabs or repeated spaces collapse to single spaces before the comparisons.
        string normalized = string.Join(" ", name.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // At most one brand prefix (9 or 5 characters including its trailing space) is stripped
        // case-insensitively, so names with either prefix or none compare against the same two
        // model names.
        if (normalized.StartsWith("Logitech ", StringComparison.OrdinalIgnoreCase))
            normalized = normalized[9..];
        else if (normalized.StartsWith("Logi ", StringComparison.OrdinalIgnoreCase))
            normalized = normalized[5..];
        return normalized.Equals("MX Creative Dialpad", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("MX Dialpad", StringComparison.OrdinalIgnoreCase);
    }

    public static async Task<IReadOnlyList<BluetoothDialpad>> GetDialpadsAsync()
    {
        DeviceInformationCollection devices = await DeviceInformation.FindAllAsync(
            BluetoothLEDevice.GetDeviceSelectorFromPairingState(true),
            Array.Empty<string>(),
            DeviceInformationKind.AssociationEndpoint);
        return devices
            .Where(device => device.Pairing.IsPaired && IsDialpadName(device.Name))
            .Select(device => new BluetoothDialpad(device.Id, device.Name!))
            .DistinctBy(device => device.Id, StringComparer.OrdinalIgnoreCase)
            .OrderBy(device => device.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(device => device.Id, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public static async Task<string> DescribeDevicesAsync()
    {
        IReadOnlyList<BluetoothDialpad> dialpads = await GetDialpadsAsync();
        if (dialpads.Count == 0)
            return "No paired MX Creative Dialpad found through Windows Bluetooth. "
                + "A dialpad paired through Logi Bolt does not appear here. "
                + "This check only enumerates Windows devices; it does not send a GATT probe.";

        return "Paired Bluetooth dialpads (enumeration only; not a connection test):"
            + Environment.NewLine
            + string.Join(Environment.NewLine, dialpads.Select(device => $"{device.Name}: {device.Id}"));
    }
}
