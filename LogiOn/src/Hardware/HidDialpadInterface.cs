/*
 * Describes one HID interface of a dialpad and decides whether an HID++ ping may use it.
 */
namespace LogiOn.Hardware;

internal sealed record HidDialpadInterface(
    string Path,
    ushort UsagePage,
    ushort Usage,
    ushort InputLength,
    ushort OutputLength,
    bool HasLongInput,
    bool HasLongOutput,
    Guid? ContainerId = null)
{
    /// <summary>
    /// Needs a vendor-defined usage page (0xFF00 and up), report 11 in both directions, and both
    /// lengths within 20 to 4096 bytes.
    /// </summary>
    public bool CanPing =>
        UsagePage >= 0xff00 &&
        HasLongInput &&
        HasLongOutput &&
        InputLength is >= 20 and <= 4096 &&
        OutputLength is >= 20 and <= 4096;

    public string Description =>
        $"Usage {UsagePage:X4}:{Usage:X4}; input {InputLength} bytes, output {OutputLength} bytes; " +
        $"report 11 input={HasLongInput}, output={HasLongOutput}; " +
        $"container {ContainerId?.ToString("D") ?? "unknown"}; " +
        (CanPing ? "eligible vendor HID interface" : "not eligible for HID++ ping");
}
