/*
 * Builds a fresh technique object for the active technique, passing the saved Bluetooth device id
 * to the Bluetooth variants; Off throws, so callers must check for Off first.
 */
using LogiOn.Core;

namespace LogiOn.Hardware;

public static class TechniqueFactory
{
    public static IKeepAwakeTechnique Create(AppSettings settings) => settings.Technique switch
    {
        TechniqueKind.BluetoothBattery => new BluetoothTechnique(false, true, settings.BluetoothDeviceId),
        TechniqueKind.BluetoothConnection => new BluetoothTechnique(true, false, settings.BluetoothDeviceId),
        TechniqueKind.BluetoothBoth => new BluetoothTechnique(true, true, settings.BluetoothDeviceId),
        TechniqueKind.HidPing => new HidPingTechnique(),
        _ => throw new InvalidOperationException("Off must never open a device.")
    };
}
