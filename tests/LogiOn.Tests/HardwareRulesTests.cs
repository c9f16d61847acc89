/*
 * Checks the hardware rules that need no device: dialpad name matching, choosing the single
 * physical dialpad to ping, telling a vanished device from other failures, and building and
 * parsing HID++ reports. Each theory feeds literal inputs to a static helper and compares the
 * result. Bytes turns the space-separated hex strings into report arrays.
 */
using System.ComponentModel;
using LogiOn.Hardware;

namespace LogiOn.Tests;

public sealed class HardwareRulesTests
{
    /// <summary>
    /// Two fixed container ids let the cases tell one physical dialpad from two.
    /// </summary>
    private static readonly Guid First = new("11111111-1111-1111-1111-111111111111"), Second = new("22222222-2222-2222-2222-222222222222");

    [Theory]
    [InlineData("Logi  MX   Dialpad", true)]
    [InlineData("logitech mx creative dialpad", true)]
    [InlineData("MX Dialpad", true)]
    [InlineData("Logi Logitech MX Dialpad", false)]
    [InlineData("MX Creative Keypad", false)]
    [InlineData(null, false)]
    public void Recognizes_dialpad_names(string? name, bool expected)
        => Assert.Equal(expected, BluetoothDiscovery.IsDialpadName(name));

    /// <summary>
    /// Each row holds the container ids of the accessible interfaces, the pinned id, whether a ping
    /// is allowed and the start of the reason. A null or empty id, two distinct ids, or one id that
    /// differs from the pinned one each refuse. Two interfaces sharing First, with First pinned,
    /// are allowed.
    /// </summary>
    public static TheoryData<Guid?[], Guid?, bool, string> Containers => new()
    {
        { [], null, false, "No accessible dialpad HID interfaces" },
        { [First, null], null, false, "Windows did not provide a physical container identity" },
        { [First, Guid.Empty], null, false, "Windows did not provide a physical container identity" },
        { [First, Second], null, false, "More than one physical MX Creative Dialpad" },
        { [First, First], Second, false, "The original dialpad is no longer" },
        { [First, First], First, true, "" },
    };

    [Theory]
    [MemberData(nameof(Containers))]
    public void Pings_only_one_known_physical_dialpad(Guid?[] containers, Guid? pinned, bool allowed, string reason)
    {
        Assert.Equal(allowed, HidDeviceSelection.TryGetSingleContainer(containers, pinned, out var selected, out var why));
        // On refusal the selected id comes back as Guid.Empty.
        Assert.Equal(allowed ? First : Guid.Empty, selected);
        Assert.StartsWith(reason, why);
    }

    /// <summary>
    /// Each row holds the failure, whether the device path is missing, and whether the failure
    /// counts as unavailable. The same Win32Exception(2) becomes unavailable only when the path is
    /// also missing. An IOException can count through its inner exception or its HResult.
    /// </summary>
    public static TheoryData<Exception, bool, bool> Failures => new()
    {
        { new TimeoutException(), false, true },
        { new IOException("wrapped", new Win32Exception(1167)), false, true },
        { new IOException("gone", unchecked((int)0x80070015)), false, true },
        { new IOException("denied", unchecked((int)0x80070005)), false, false },
        { new Win32Exception(2), false, false },
        { new Win32Exception(2), true, true },
        { new InvalidOperationException("busy"), false, false },
    };

    [Theory]
    [MemberData(nameof(Failures))]
    public void Tells_a_vanished_device_from_a_real_fault(Exception failure, bool missingDevicePath, bool unavailable)
        => Assert.Equal(unavailable, DeviceAvailability.IsUnavailable(failure, missingDevicePath));

    [Fact]
    public void The_ping_is_a_ROOT_protocol_version_request_in_a_long_report_carrying_the_nonce()
        => Assert.Equal(Bytes("11 FF 00 1E 00 00 5A 00 00 00 00 00 00 00 00 00 00 00 00 00"), HidPingProtocol.CreatePing(0x5A));

    [Theory]
    [InlineData("11 FF 00 1E 04 05 5B 00", "")]
    [InlineData("11 01 00 1E 04 05 5A 00", "")]
    [InlineData("11 FF 00 2E 04 05 5A 00", "")]
    [InlineData("11 FF FF 00 1E 09 00 00", "HID++ 2.0 error 0x09 for the ROOT")]
    [InlineData("11 FF 8F 00 2E 01 00", "")]
    public void Reads_the_matching_reply_or_an_error_report(string report, string expected)
    {
        var bytes = Bytes(report);
        // The reply is tried first, then an error report; anything else yields "".
        var read = HidPingProtocol.IsMatchingReply(bytes, 0x5A, out var version, out var revision) ? $"{version}.{revision}"
            : HidPingProtocol.TryReadError(bytes, out var error) ? error! : "";

        // Only the opening of the text is compared. For an expected "" this always passes, so the
        // next line is what checks that nothing was read.
        Assert.Equal(expected, read[..Math.Min(read.Length, expected.Length)]);
        Assert.Equal(expected == "", read == "");
    }

    /// <summary>
    /// The string is split on single spaces, so there must be exactly one space between bytes.
    /// </summary>
    internal static byte[] Bytes(string hex) => hex.Split(' ').Select(b => Convert.ToByte(b, 16)).ToArray();
}
