/*
 * Maps each technique kind to the display label and explanation shown to the user. Any kind not
 * listed falls back to the Off label, or to the no-traffic description.
 */
namespace LogiOn.Core;

public static class TechniqueCatalog{
/// <summary>
/// Written as extension methods, so callers can write kind.Label() on any TechniqueKind value.
/// </summary>
public static string Label(this TechniqueKind kind)=>kind switch{TechniqueKind.Off=>"Off",TechniqueKind.BluetoothBattery=>"Bluetooth battery read",TechniqueKind.BluetoothConnection=>"Bluetooth connection hold",TechniqueKind.BluetoothBoth=>"Bluetooth hold + battery read",TechniqueKind.HidPing=>"HID ping (recommended)",_=>"Off"};
public static string Description(this TechniqueKind kind)=>kind switch{TechniqueKind.BluetoothBattery=>"Reads the battery level from the dialpad, bypassing the Windows cache. Tests whether periodic radio traffic prevents idle sleep.",TechniqueKind.BluetoothConnection=>"Asks Windows to maintain the Bluetooth connection. Does not change the dialpad's firmware sleep timer.",TechniqueKind.BluetoothBoth=>"Maintains the Bluetooth connection and reads the battery level periodically. Try this if neither Bluetooth technique works alone.",TechniqueKind.HidPing=>"A small, read-only ping keeps communication with your dialpad active. No mouse movement or keystrokes.",_=>"No keep-awake traffic. Use this to compare the normal delay after leaving the wheel idle."};
}
