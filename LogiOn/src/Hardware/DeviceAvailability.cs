/*
 * Decides whether an exception means the device is unavailable, by its type, by the inner cause of
 * an IOException, or by a Win32 error code matched against a fixed set.
 */
using System.ComponentModel;
using System.IO;

namespace LogiOn.Hardware;

internal static class DeviceAvailability
{
    public static bool IsUnavailable(Exception exception, bool missingDevicePath = false)
    {
        if (exception is DeviceUnavailableException or TimeoutException)
        {
            return true;
        }

        // Recurses into the inner cause with the same flag; an IOException without one falls
        // through to the code check.
        if (exception is IOException && exception.InnerException is not null)
        {
            return IsUnavailable(exception.InnerException, missingDevicePath);
        }

        const int HRESULT_MASK = unchecked((int)0xffff0000);
        int nativeCode;
        if (exception is Win32Exception win32Exception)
        {
            nativeCode = win32Exception.NativeErrorCode;
        }
        else if ((exception.HResult & HRESULT_MASK) == unchecked((int)0x80070000))
        {
            // For example, HResult 0x80070079 gives code 121.
            nativeCode = exception.HResult & 0xffff;
        }
        else
        {
            return false;
        }

        return nativeCode is
            21 or
            121 or
            1167 or
            1231 or
            1232 or
            1233 or
            1234 or
            1460 ||
            (missingDevicePath && nativeCode is 2 or 3);
    }
}
