/*
 * Reads and changes whether LogiOn starts at sign-in. A packaged process uses a Windows
 * StartupTask named LogiOnStartup, and any other process uses the current user's Run registry key.
 * GetAsync reports the state and whether the user may change it, and SetEnabledAsync checks that
 * same availability before writing. A Run entry counts only when it matches this executable's
 * quoted path.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Windows.ApplicationModel;

namespace LogiOn.UI;

internal static class StartupRegistration
{
    private const string KeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "LogiOn";

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref uint length, nint name);

    private static string CurrentCommand => $"\"{Environment.ProcessPath}\"";

    internal static bool IsPackaged
    {
        get
        {
            uint length = 0;
            // With a zero-length buffer the call returns ERROR_INSUFFICIENT_BUFFER (122) only when
            // a package name exists to copy, so that result means the process is packaged.
            return GetCurrentPackageFullName(ref length, IntPtr.Zero) == 122;
        }
    }

    public static async Task<StartupStatus> GetAsync()
    {
        if (IsPackaged)
        {
            var task = await StartupTask.GetAsync("LogiOnStartup");
            var state = task.State;
            // Policy-set states block user changes, so Available is false for them, while
            // EnabledByPolicy still counts as enabled.
            return new StartupStatus(
                state is StartupTaskState.Enabled or StartupTaskState.EnabledByPolicy,
                !(state is StartupTaskState.DisabledByPolicy or StartupTaskState.EnabledByPolicy),
                state == StartupTaskState.DisabledByUser
                    ? "Disabled in Windows. Enable LogiOn in Settings > Apps > Startup."
                    : "Load LogiOn when you sign in.");
        }
        // When unpackaged, the toggle is offered only if the running file is LogiOn.exe in any
        // letter case; a host process with another name yields false.
        return new StartupStatus(
            Enabled,
            string.Equals(Path.GetFileName(Environment.ProcessPath), "LogiOn.exe", StringComparison.OrdinalIgnoreCase),
            "Load LogiOn when you sign in.");
    }

    public static bool Enabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
            return key?.GetValue(ValueName) is string value &&
                   value.Equals(CurrentCommand, StringComparison.OrdinalIgnoreCase);
        }
    }

    public static async Task SetEnabledAsync(bool enabled)
    {
        if (IsPackaged)
        {
            var task = await StartupTask.GetAsync("LogiOnStartup");
            if (enabled)
            {
                var state = await task.RequestEnableAsync();
                if (state is not (StartupTaskState.Enabled or StartupTaskState.EnabledByPolicy))
                    throw new InvalidOperationException("Windows has disabled automatic startup. Enable LogiOn in Settings > Apps > Startup.");
            }
            else task.Disable();
            return;
        }
        var status = await GetAsync();
        if (!status.Available)
            throw new InvalidOperationException("Launch LogiOn.exe directly before enabling startup.");
        using var key = Registry.CurrentUser.CreateSubKey(KeyPath, true);
        // Disabling removes the value only when it points at this executable, so an entry written
        // by another copy stays in place.
        if (enabled) key.SetValue(ValueName, CurrentCommand);
        else if (key.GetValue(ValueName) is string value &&
                 value.Equals(CurrentCommand, StringComparison.OrdinalIgnoreCase))
            key.DeleteValue(ValueName, throwOnMissingValue: false);
    }
}
