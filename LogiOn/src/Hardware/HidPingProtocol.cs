using System.Diagnostics.CodeAnalysis;

namespace LogiOn.Hardware;

/// <summary>
/// HID++ 2.0 ROOT GetProtocolVersion ping in a long report (0x11, 20 bytes) to device index 0xFF,
/// and the reading of its reply or of an HID++ 2.0 / 1.0 error report answering it.
/// </summary>
internal static class HidPingProtocol
{
    private const int LongReportLength = 20;
    private const byte ShortReportId = 0x10;
    internal const byte LongReportId = 0x11;
    private const byte DeviceIndex = 0xff;
    private const byte RootFeatureIndex = 0x00;
    /// <summary>ROOT function 1 (GetProtocolVersion) in the high nibble, this app's software ID in the low one.</summary>
    private const byte FunctionAndSoftwareId = 0x1e;
    private const byte Hidpp20ErrorFeatureIndex = 0xff;
    private const byte Hidpp10ErrorSubId = 0x8f;

    /// <summary>Bytes 4 and 5 stay zero; byte 6 carries the nonce, which the device echoes.</summary>
    public static byte[] CreatePing(byte nonce)
    {
        var report = new byte[LongReportLength];
        report[0] = LongReportId;
        report[1] = DeviceIndex;
        report[2] = RootFeatureIndex;
        report[3] = FunctionAndSoftwareId;
        report[6] = nonce;
        return report;
    }

    /// <summary>
    /// A reply matches only when it answers this ping: same device, feature, function, software ID
    /// and nonce. Version and revision are the protocol's major and minor numbers, e.g. 4 and 5.
    /// </summary>
    public static bool IsMatchingReply(ReadOnlySpan<byte> report, byte nonce, out byte version, out byte revision)
    {
        version = 0;
        revision = 0;
        if (report.Length < 7 || !IsAnswerHeader(report) || report[2] != RootFeatureIndex ||
            report[3] != FunctionAndSoftwareId || report[6] != nonce)
            return false;
        version = report[4];
        revision = report[5];
        return true;
    }

    /// <summary>
    /// Reads an error report that refers to the ROOT ping. HID++ 2.0 puts 0xFF in the feature
    /// index; HID++ 1.0 puts sub-ID 0x8F, which is how a 1.0-only device rejects a 2.0 ping.
    /// </summary>
    public static bool TryReadError(ReadOnlySpan<byte> report, [NotNullWhen(true)] out string? error)
    {
        error = null;
        if (report.Length < 6 || !IsAnswerHeader(report) || report[3] != RootFeatureIndex ||
            report[4] != FunctionAndSoftwareId)
            return false;
        var code = report[5];
        if (report[2] == Hidpp20ErrorFeatureIndex)
            error = $"HID++ 2.0 error 0x{code:X2} for the ROOT protocol-version request.";
        else if (report[2] == Hidpp10ErrorSubId)
            error = $"HID++ 1.0 error 0x{code:X2}: the device did not accept an HID++ 2.0 request.";
        return error is not null;
    }

    private static bool IsAnswerHeader(ReadOnlySpan<byte> report) =>
        report[0] is ShortReportId or LongReportId && report[1] == DeviceIndex;
}
