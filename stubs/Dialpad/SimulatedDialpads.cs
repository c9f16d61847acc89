// Stand-in for the physical MX Creative Dialpads this machine does not have: the devices that the
// Windows Bluetooth and HID stand-ins report, read from dialpads.json beside the exe or from the
// file named by LOGION_DIALPADS. The file is read again on every query, so editing it (e.g. setting
// "asleep") changes what a running program sees.
using System.Text.Json;

namespace LogiOn.Stubs;

internal sealed record SimulatedDialpadFile(SimulatedDialpad[]? Dialpads);

/// <param name="BatteryLevel">Level a live GATT read returns; null means no battery service.</param>
/// <param name="CachedBattery">Windows' cached battery for the container; null means none cached.</param>
/// <param name="ProtocolVersion">HID++ version the HID side reports; below 2 it answers as HID++ 1.0.</param>
internal sealed record SimulatedDialpad(
    string Name,
    string BluetoothId,
    bool Paired = true,
    bool Connected = true,
    bool Asleep = false,
    int? BatteryLevel = null,
    SimulatedCachedBattery? CachedBattery = null,
    Guid? ContainerId = null,
    string ProtocolVersion = "4.5",
    SimulatedHidInterface[]? Hid = null);

internal sealed record SimulatedCachedBattery(int Percent, DateTimeOffset? ReportedAt = null);

internal sealed record SimulatedHidInterface(
    string Path,
    ushort UsagePage,
    ushort Usage,
    ushort InputLength = 20,
    ushort OutputLength = 20,
    bool LongInput = true,
    bool LongOutput = true,
    ushort VendorId = 0x046d,
    ushort ProductId = 0xbc00);

internal static class SimulatedDialpads
{
    public const string EnvironmentVariable = "LOGION_DIALPADS";
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    /// <summary>A missing file means no dialpads at all.</summary>
    public static IReadOnlyList<SimulatedDialpad> Load()
    {
        var path = Environment.GetEnvironmentVariable(EnvironmentVariable) is { Length: > 0 } custom
            ? custom
            : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dialpads.json");
        if (!File.Exists(path)) return [];
        return JsonSerializer.Deserialize<SimulatedDialpadFile>(File.ReadAllText(path), Options)?.Dialpads ?? [];
    }

    public static SimulatedDialpad? FindByBluetoothId(string id) =>
        Load().FirstOrDefault(dialpad => dialpad.BluetoothId.Equals(id, StringComparison.OrdinalIgnoreCase));

    public static (SimulatedDialpad Dialpad, SimulatedHidInterface Interface)? FindByHidPath(string path) =>
        Load().SelectMany(dialpad => (dialpad.Hid ?? []).Select(hid => (dialpad, hid)))
            .Where(pair => pair.hid.Path.Equals(path, StringComparison.OrdinalIgnoreCase))
            .Select(pair => ((SimulatedDialpad, SimulatedHidInterface)?)pair)
            .FirstOrDefault();
}
