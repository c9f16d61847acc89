// Stand-in: on .NET 7+ nint exposes IntPtr's members (nint.Zero, ToInt64); the net48 compiler
// does not, so UiSmokeTest's uses get them here.
namespace LogiOn;

internal static class NativeIntShims
{
    extension(nint)
    {
        public static nint Zero => IntPtr.Zero;
    }

    extension(nint value)
    {
        public long ToInt64() => ((IntPtr)value).ToInt64();
    }
}
