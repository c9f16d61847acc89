/*
 * Drives the program through its real entry points: a TrayContext started on a temporary folder,
 * AdvancedSettingsForm with its combo boxes and licence view, and Program.Main called by
 * reflection for each command-line mode. The settings and log files in Folder are read back to see
 * what the tray did. The Main helper captures console output and releases the single-instance
 * mutexes, so later tests can run Main again. Find and All walk the control tree to locate
 * controls by text or accessible name.
 */
using System.Reflection;
using LogiOn.Core;
using LogiOn.Licensing;
using LogiOn.Localization;
using LogiOn.Stubs;
using LogiOn.UI;

namespace LogiOn.Tests;

/// <summary>The tray start, the windows and the command-line modes, reached as the program reaches them. Run under Xvfb: they create controls.</summary>
public sealed class ProgramTests : TempFolderTest
{
    [Fact]
    public void Tray_start_validates_and_saves_settings_logs_reports_licensing_not_configured_and_turns_off_and_on()
    {
        var settings = Path.Combine(Folder, "settings.json");
        // IntervalSeconds 7 is not allowed, so startup must validate it and save 5.
        File.WriteAllText(settings, """{"Language": "en", "IntervalSeconds": 7}""");

        using var tray = new TrayContext(Folder, show: false);
        // The menu is private, so reflection reads it from the tray.
        var menu = (TrayMenu)typeof(TrayContext).GetField("_menu", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(tray)!;

        Assert.Contains("\"IntervalSeconds\": 5", File.ReadAllText(settings));
        Assert.Contains("Run access blocked by licensing.", File.ReadAllText(Path.Combine(Folder, "logion.log")));
        // The first menu item hosts a control whose accessible name carries the licence message.
        Assert.Contains("Licensing is not configured in this build.", ((ToolStripControlHost)menu.Items[0]).Control.AccessibleName);

        // Turning off saves Off and relabels the item "Turn On".
        menu.PowerItem.PerformClick();
        Assert.Equal(TechniqueKind.Off, new SettingsStore(Folder).Load(out _).Technique);
        Assert.Equal("Turn On", menu.PowerItem.Text);

        menu.PowerItem.PerformClick();
        // Turning back on restores the remembered technique, HidPing.
        Assert.Equal(TechniqueKind.HidPing, new SettingsStore(Folder).Load(out _).Technique);
        menu.QuitItem.PerformClick();
    }

    [Theory]
    [InlineData("Technique", 1, "BluetoothBattery 5 System system")]
    [InlineData("Interval", 3, "HidPing 20 System system")]
    [InlineData("Appearance", 2, "HidPing 5 Dark system")]
    [InlineData("Language", 2, "HidPing 5 System de")]
    public void Advanced_settings_reports_each_choice(string choice, int index, string expected)
    {
        L10n.Configure("en");
        // The save callback does nothing; only the SettingsSelected event is observed.
        using var form = new AdvancedSettingsForm(new AppSettings(), new AppLog(Folder), _ => { });
        var selected = new List<AppSettings>();
        form.SettingsSelected += selected.Add;

        // Changing a combo's index reports the new settings through SettingsSelected.
        Find<ComboBox>(form, box => box.AccessibleName == choice).SelectedIndex = index;
        // ApplySettings must raise no second event, or Assert.Single fails. The reported interval
        // stays 5 unless the Interval combo chose 20.
        form.ApplySettings(new AppSettings { IntervalSeconds = 30 });

        var settings = Assert.Single(selected);
        Assert.Equal(expected, $"{settings.Technique} {settings.IntervalSeconds} {settings.Theme} {settings.Language}");
    }

    [Theory]
    [InlineData("unconfigured", "Licensing is not configured in this build.", true, false, false)]
    [InlineData("busy", "Checking the license saved on this PC…", true, false, false)]
    [InlineData("licensed", "License (KEY-0001) active on this installation.", false, true, true)]
    public void Advanced_settings_shows_the_licence_state(string state, string message, bool keyEntry, bool usable, bool deactivate)
    {
        L10n.Configure("en");
        using var form = new AdvancedSettingsForm(new AppSettings(), new AppLog(Folder), _ => { });
        // A WinForms control reports Visible as false while its form is hidden, so the form is
        // shown before the buttons are checked.
        form.Show();

        form.UpdateLicense(state switch
        {
            "unconfigured" => new LicenseView(false, false, false, false, message, Available: false),
            "busy" => new LicenseView(false, true, false, true, message),
            _ => new LicenseView(true, false, true, false, "License active on this installation.", ActiveLicenseKey: "KEY-0001"),
        });

        // The message must appear as the text of a label.
        Assert.Contains(All(form), control => control is Label && control.Text == message);
        var activate = Find<Button>(form, button => button.Text == "Activate");
        // Activate is visible while a key can be entered and is enabled only when usable. The busy
        // case shows it disabled.
        Assert.Equal((keyEntry, usable), (activate.Visible, activate.Enabled));
        Assert.Equal(deactivate, Find<Button>(form, button => button.Text == "Deactivate this PC").Visible);
    }

    [Theory]
    [InlineData("--help", 0, "--probe battery|connection|both|hid")]
    [InlineData("--diagnose", 0, "eligible vendor HID interface")]
    [InlineData("--battery-cache", 0, "Windows battery cache: 80%")]
    [InlineData("--probe hid --count 1", 0, "OK: Dialpad replied: HID++ 4.5")]
    [InlineData("--probe sideways", 1, "--probe must be battery, connection, both, or hid")]
    [InlineData("--probe hid --count 0", 1, "--count must be between 1 and 120.")]
    [InlineData("--probe both --count 1", 0, "OK: Battery response received: 82%")]
    [InlineData("--ui-smoke-test --output {0}/ui.png", 0, "UI verified at")]
    [InlineData("--localization-smoke-test --output {0}", 0, "PASS zh-Hans:")]
    public void Command_line_modes(string arguments, int exitCode, string printed)
    {
        // Against the simulated dialpad shipped beside LogiOn.exe.
        var shipped = Path.Combine(Path.GetDirectoryName(typeof(ApplicationConfiguration).Assembly.Location)!, "dialpads.json");
        // Every mode runs against the simulated dialpads file beside the program, not against one
        // in the test folder.
        Environment.SetEnvironmentVariable(SimulatedDialpads.EnvironmentVariable, shipped);

        // {0} becomes the temp folder before the string is split on spaces into the argument
        // array.
        Assert.Equal(exitCode, Main(out var output, string.Format(arguments, Folder).Split(' ')));
        Assert.Contains(printed, output);
    }

    [Fact]
    public void Export_assets_writes_the_drawn_art()
    {
        // Main takes the folder as the output argument.
        Assert.Equal(0, Main(out _, "--export-assets", Folder));

        var files = Directory.GetFiles(Folder, "*.png").Select(Path.GetFileName).OrderBy(name => name);
        Assert.Equal(["logion-wordmark.png", "ralravel-emblem.png", "ralravel-wordmark.png", "tray-active.png", "tray-error.png",
            "tray-off.png", "tray-paused.png", "tray-searching.png", "tray-trial-expired.png"], files);
        foreach (var file in Directory.GetFiles(Folder, "*.png"))
        {
            using var image = new Bitmap(file);
            // Samples every fourth pixel in each direction. At least one must be non-transparent,
            // so a blank image fails.
            var alphas = from x in Enumerable.Range(0, image.Width / 4) from y in Enumerable.Range(0, image.Height / 4) select image.GetPixel(x * 4, y * 4).A;
            Assert.Contains(alphas, alpha => alpha > 0);
        }
    }

    /// <summary>
    /// Program.Main with the console captured. A process ends after Main and lets go of the
    /// single-instance mutexes Main took; here the test lets go of them instead.
    /// </summary>
    private static int Main(out string output, params string[] arguments)
    {
        // Main is a non-public static method of LogiOn.Program, found through the assembly of
        // ApplicationConfiguration.
        var main = typeof(ApplicationConfiguration).Assembly.GetType("LogiOn.Program")!.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!;
        var (standard, error) = (Console.Out, Console.Error);
        using var captured = new StringWriter();
        Console.SetOut(captured);
        // Standard output and error go to the same writer, so either stream can supply the printed
        // text.
        Console.SetError(captured);
        try { return (int)main.Invoke(null, [arguments])!; }
        finally
        {
            Console.SetOut(standard);
            Console.SetError(error);
            // The output is read in finally, so it is set even when Main throws.
            output = captured.ToString();
            foreach (var name in new[] { @"Local\LogiOn", @"Local\LogiWakeup" })
            {
                // A mutex that does not exist was never taken by this run.
                if (!Mutex.TryOpenExisting(name, out var left)) continue;
                // ReleaseMutex must run on the owning thread, and Main was invoked on this thread.
                left.ReleaseMutex();
                left.Dispose();
            }
        }
    }

    /// <summary>
    /// First throws if no control matches, which fails the test.
    /// </summary>
    private static T Find<T>(Control parent, Func<T, bool> match) where T : Control => All(parent).OfType<T>().First(match);

    /// <summary>
    /// Each child comes before its own descendants, depth first, so Find returns the outermost
    /// match.
    /// </summary>
    private static IEnumerable<Control> All(Control parent) => parent.Controls.Cast<Control>().SelectMany(child => All(child).Prepend(child));
}
