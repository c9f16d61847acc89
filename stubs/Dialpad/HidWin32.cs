// Stand-in for the Win32 layer HidNative calls (setupapi SetupDi*, hid HidD_*/HidP_*, cfgmgr32
// CM_Get_DevNode_Property, kernel32 CreateFileW), answered from the simulated dialpads. A handle
// from CreateFile is one end of a Unix socket pair; a background thread plays the dialpad on the
// other end: it answers a HID++ ROOT ping with its protocol version and the same ping byte, any
// other request with an HID++ error, and when the dialpad is asleep it closes its end, which ends
// the program's read (a Mono FileStream read cannot be cancelled, so it never stays silent).
using System.Runtime.InteropServices;
using LogiOn.Stubs;
using Microsoft.Win32.SafeHandles;

namespace LogiOn.Hardware;

/// <summary>HidP_GetCaps lengths and usages, with the report IDs of the input and output value caps.</summary>
internal sealed record HidCaps(
    ushort UsagePage,
    ushort Usage,
    ushort InputReportByteLength,
    ushort OutputReportByteLength,
    byte[] InputReportIds,
    byte[] OutputReportIds);

internal static class HidWin32
{
    private const int ErrorFileNotFound = 2;
    [ThreadStatic] private static int lastError;

    /// <summary>SetupDiGetClassDevs(GUID_DEVINTERFACE_HID, DIGCF_PRESENT | DIGCF_DEVICEINTERFACE) walked with SetupDiGetDeviceInterfaceDetail.</summary>
    public static IReadOnlyList<string> GetInterfacePaths() =>
        SimulatedDialpads.Load().SelectMany(dialpad => dialpad.Hid ?? []).Select(hid => hid.Path).ToArray();

    /// <summary>HidD_GetAttributes on a query-only handle (CreateFile with no access rights).</summary>
    public static bool GetAttributes(string path, out ushort vendorId, out ushort productId)
    {
        var hid = SimulatedDialpads.FindByHidPath(path)?.Interface;
        (vendorId, productId) = hid is null ? ((ushort)0, (ushort)0) : (hid.VendorId, hid.ProductId);
        return hid is not null;
    }

    /// <summary>HidD_GetPreparsedData, HidP_GetCaps, HidP_GetValueCaps for input and output, HidD_FreePreparsedData.</summary>
    public static bool GetCaps(string path, out HidCaps caps)
    {
        var hid = SimulatedDialpads.FindByHidPath(path)?.Interface;
        caps = hid is null ? null! : new HidCaps(hid.UsagePage, hid.Usage, hid.InputLength, hid.OutputLength,
            hid.LongInput ? [0x11] : [], hid.LongOutput ? [0x11] : []);
        return hid is not null;
    }

    /// <summary>The interface's device instance (CM_Get_Device_Interface_Property), then CM_Get_DevNode_Property(DEVPKEY_Device_ContainerId).</summary>
    public static Guid? GetContainerId(string path) => SimulatedDialpads.FindByHidPath(path)?.Dialpad.ContainerId;

    /// <summary>CM_Get_DevNode_Property of the battery-level property on the container's device nodes, with its report time where Windows keeps one.</summary>
    public static bool GetCachedBattery(Guid container, out int percent, out DateTimeOffset? reportedAt)
    {
        var cached = SimulatedDialpads.Load().FirstOrDefault(dialpad => dialpad.ContainerId == container)?.CachedBattery;
        (percent, reportedAt) = cached is null ? (0, null) : (cached.Percent, cached.ReportedAt);
        return cached is not null;
    }

    /// <summary>CreateFileW(path, access, share, null, OPEN_EXISTING, flags, null); on failure an invalid handle and GetLastError.</summary>
    public static SafeFileHandle CreateFile(string path, uint desiredAccess, uint shareMode, uint flagsAndAttributes)
    {
        if (SimulatedDialpads.FindByHidPath(path) is null)
        {
            lastError = ErrorFileNotFound;
            return new SafeFileHandle(new IntPtr(-1), true);
        }
        var pair = new int[2];
        if (socketpair(AfUnix, SockSeqPacket | SockCloexec, 0, pair) != 0) throw new IOException("socketpair failed.");
        // Mono wraps in a FileStream only descriptors it opened itself, so a /dev/null handle that
        // Mono opened takes over the program's end of the pair.
        var placeholder = new FileStream("/dev/null", FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1, true);
        GC.SuppressFinalize(placeholder);
        var handle = placeholder.SafeFileHandle;
        dup2(pair[0], (int)handle.DangerousGetHandle());
        close(pair[0]);
        new Thread(() => Serve(pair[1], path)) { IsBackground = true, Name = "Simulated dialpad" }.Start();
        return handle;
    }

    /// <summary>Marshal.GetLastWin32Error after the call above.</summary>
    public static int GetLastError() => lastError;

    private static void Serve(int device, string path)
    {
        try
        {
            var request = new byte[4096];
            while (true)
            {
                var count = (int)read(device, request, (IntPtr)request.Length);
                if (count <= 0) return;
                var dialpad = SimulatedDialpads.FindByHidPath(path)?.Dialpad;
                if (dialpad is null || dialpad.Asleep) return;
                var reply = Answer(request, count, Version.Parse(dialpad.ProtocolVersion));
                send(device, reply, (IntPtr)reply.Length, MsgNoSignal);
            }
        }
        catch (Exception)
        {
            // A device that fails goes away like an unplugged one: the close below ends the read.
        }
        finally
        {
            close(device);
        }
    }

    private static byte[] Answer(byte[] request, int count, Version protocol)
    {
        var reply = new byte[20];
        reply[0] = 0x11;
        reply[1] = request[1];
        // An HID++ 1.0 device rejects every 2.0 request with sub-ID 0x8F, invalid sub-ID.
        if (protocol.Major < 2)
        {
            reply[0] = 0x10;
            (reply[2], reply[3], reply[4], reply[5]) = ((byte)0x8f, request[2], request[3], (byte)0x01);
            return reply.AsSpan(0, 7).ToArray();
        }
        // ROOT (feature index 0) function 1, GetProtocolVersion: version, revision, ping byte.
        if (count >= 7 && request[0] == 0x11 && request[2] == 0x00 && request[3] >> 4 == 1)
        {
            (reply[2], reply[3], reply[4], reply[5], reply[6]) =
                (request[2], request[3], (byte)protocol.Major, (byte)protocol.Minor, request[6]);
            return reply;
        }
        // HID++ 2.0 error: invalid function on ROOT, invalid feature index anywhere else.
        (reply[2], reply[3], reply[4], reply[5]) = ((byte)0xff, request[2], request[3], request[2] == 0 ? (byte)0x07 : (byte)0x06);
        return reply;
    }

    private const int AfUnix = 1, SockSeqPacket = 5, SockCloexec = 0x80000, MsgNoSignal = 0x4000;
    [DllImport("libc", SetLastError = true)] private static extern int socketpair(int domain, int type, int protocol, int[] pair);
    [DllImport("libc", SetLastError = true)] private static extern int dup2(int from, int to);
    [DllImport("libc", SetLastError = true)] private static extern int close(int descriptor);
    [DllImport("libc", SetLastError = true)] private static extern IntPtr read(int descriptor, byte[] buffer, IntPtr count);
    [DllImport("libc", SetLastError = true)] private static extern IntPtr send(int descriptor, byte[] buffer, IntPtr count, int flags);
}
