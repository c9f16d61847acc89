/*
 * Enumerations for technique choice, activity state and theme preference.
 */
namespace LogiOn.Core;

public enum TechniqueKind
{
    /// <summary>
    /// As the first member, Off is the default value of TechniqueKind.
    /// </summary>
    Off,
    BluetoothBattery,
    BluetoothConnection,
    BluetoothBoth,
    HidPing,
}

public enum ActivityState
{
    Off,
    Paused,
    Searching,
    Active,
    Error,
}

public enum ThemePreference
{
    System,
    Light,
    Dark,
}
