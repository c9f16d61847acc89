/*
 * Gives each test instance a unique empty folder under the temp path and deletes it on Dispose.
 * UseDialpad writes one simulated dialpad description into the folder and points the
 * SimulatedDialpads variable at it. Dispose clears that variable so later tests do not see it.
 */
using LogiOn.Stubs;

namespace LogiOn.Tests;

/// <summary>Gives each test its own folder and, on request, one simulated dialpad described in it.</summary>
public abstract class TempFolderTest : IDisposable
{
    /// <summary>
    /// The GUID in "N" format keeps repeated runs from sharing a folder.
    /// </summary>
    protected string Folder { get; } = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "logion-tests-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(SimulatedDialpads.EnvironmentVariable, null);
        // The delete is recursive, so every file the test wrote goes too.
        Directory.Delete(Folder, true);
    }

    protected void UseDialpad(string protocolVersion = "4.5", bool asleep = false)
    {
        var path = Path.Combine(Folder, "dialpads.json");
        // With $$, {{...}} marks the interpolation holes, so single braces stay literal JSON.
        File.WriteAllText(path, $$"""
            {"dialpads": [{"name": "Logi MX Dialpad", "bluetoothId": "BT-DIALPAD", "containerId": "6f1c2c7e-0b7a-4d3e-9a51-2b4c8d0e1f23",
              "protocolVersion": "{{protocolVersion}}", "asleep": {{(asleep ? "true" : "false")}}, "cachedBattery": {"percent": 80},
              "hid": [{"path": "hid-vendor", "usagePage": 65280, "usage": 1}]}]}
            """);
        // The variable is process-wide, which is one reason tests run one at a time.
        Environment.SetEnvironmentVariable(SimulatedDialpads.EnvironmentVariable, path);
    }
}
