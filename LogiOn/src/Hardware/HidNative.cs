using System.ComponentModel;
using LogiOn.Core;

namespace LogiOn.Hardware;

/// <summary>
/// The dialpad's HID interfaces as Windows exposes them. Every Windows call goes through
/// HidWin32.
/// </summary>
internal static class HidNative
{
    private const ushort LogitechVendorId = 0x046d;
    private const ushort DialpadProductId = 0xbc00;
    private const uint GenericRead = 0x80000000;
    private const uint GenericWrite = 0x40000000;
    private const uint FileShareRead = 0x1;
    private const uint FileShareWrite = 0x2;
    private const uint FileFlagOverlapped = 0x40000000;

    /// <summary>
    /// Every 046D:BC00 HID interface, eligible for ping or not. An interface that vanishes or
    /// refuses a query between listing and reading is left out.
    /// </summary>
    public static IReadOnlyList<HidDialpadInterface> EnumerateDialpads(CancellationToken cancellationToken)
    {
        var found = new List<HidDialpadInterface>();
        foreach (var path in HidWin32.GetInterfacePaths())
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!HidWin32.GetAttributes(path, out var vendorId, out var productId) ||
                vendorId != LogitechVendorId || productId != DialpadProductId ||
                !HidWin32.GetCaps(path, out var caps))
                continue;
            found.Add(new HidDialpadInterface(
                path,
                caps.UsagePage,
                caps.Usage,
                caps.InputReportByteLength,
                caps.OutputReportByteLength,
                caps.InputReportIds.Contains(HidPingProtocol.LongReportId),
                caps.OutputReportIds.Contains(HidPingProtocol.LongReportId),
                HidWin32.GetContainerId(path)));
        }
        return found;
    }

    /// <summary>
    /// Opens the interface for reading and writing while other programs keep their own handles to
    /// it. The handle is overlapped, so the stream's reads and writes are asynchronous; it returns
    /// at once without touching the device.
    /// </summary>
    public static (FileStream Stream, HidDialpadInterface Descriptor) OpenSharedAsync(HidDialpadInterface device)
    {
        var handle = HidWin32.CreateFile(
            device.Path,
            GenericRead | GenericWrite,
            FileShareRead | FileShareWrite,
            FileFlagOverlapped);
        if (handle.IsInvalid)
        {
            var error = new Win32Exception(HidWin32.GetLastError());
            handle.Dispose();
            throw new IOException($"Windows could not open the dialpad HID interface: {error.Message}", error);
        }
        // A one-byte buffer hands every report straight to the device instead of collecting it.
        return (new FileStream(handle, FileAccess.ReadWrite, 1, isAsync: true), device);
    }

    /// <summary>Windows' cached battery level of that container; null when it keeps none or it is out of range.</summary>
    public static BatteryReading? ReadCachedBattery(Guid container) =>
        HidWin32.GetCachedBattery(container, out var percent, out var reportedAt)
            ? BatteryReading.Create(percent, reportedAt, DateTimeOffset.Now)
            : null;
}
