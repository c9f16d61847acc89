/*
 * Checks the pure rules in LogiOn.Core: settings validation, how the technique is remembered
 * across off and on, loading settings from a legacy folder or a damaged file, the tray state's
 * priority order, battery reading age and log rotation. Tests that touch files inherit
 * TempFolderTest, so each one works in its own temporary folder. Each test builds its inputs
 * directly and asserts on the returned value or on the files left in that folder.
 */
using LogiOn.Core;

namespace LogiOn.Tests;

public sealed class CoreRulesTests : TempFolderTest
{
    [Fact]
    public void Validated_replaces_undefined_and_disallowed_values()
    {
        // Every field is out of range. 42 and 9 name no enum member, Off is not allowed as the
        // preference, 7 is not an allowed interval, a blank device id counts as none, and the
        // language differs from a shipped one only in case.
        var loaded = new AppSettings
        {
            Technique = (TechniqueKind)42, PreferredTechnique = TechniqueKind.Off, IntervalSeconds = 7,
            BluetoothDeviceId = " ", Theme = (ThemePreference)9, Language = "ZH-HANS"
        };

        // Record equality compares all fields at once, so any field that Validated leaves alone
        // fails the test.
        Assert.Equal(new AppSettings
        {
            Technique = TechniqueKind.Off, PreferredTechnique = TechniqueKind.HidPing, IntervalSeconds = 5,
            BluetoothDeviceId = null, Theme = ThemePreference.System, Language = "zh-Hans"
        }, loaded.Validated());
    }

    [Fact]
    public void Turning_off_remembers_the_technique_and_choosing_while_off_only_changes_the_preference()
    {
        // SetRunning(false) moves the running technique into PreferredTechnique, so turning back
        // on can restore BluetoothBoth.
        var off = new AppSettings { Technique = TechniqueKind.BluetoothBoth }.SetRunning(false);
        Assert.Equal((TechniqueKind.Off, TechniqueKind.BluetoothBoth), (off.Technique, off.PreferredTechnique));

        // While off, a choice only replaces the preference, and Technique stays Off until
        // SetRunning(true) picks it up.
        var chosen = off.SelectTechnique(TechniqueKind.BluetoothBattery);
        Assert.Equal((TechniqueKind.Off, TechniqueKind.BluetoothBattery), (chosen.Technique, chosen.PreferredTechnique));
        Assert.Equal(TechniqueKind.BluetoothBattery, chosen.SetRunning(true).Technique);
        // Once running, SelectTechnique changes the live technique directly.
        Assert.Equal(TechniqueKind.HidPing, chosen.SetRunning(true).SelectTechnique(TechniqueKind.HidPing).Technique);
    }

    [Fact]
    public void Settings_from_the_legacy_folder_are_copied_to_the_current_one()
    {
        var legacy = Directory.CreateDirectory(Path.Combine(Folder, "legacy")).FullName;
        // The numeric enum value 1 is read as BluetoothBattery, as the assertion below checks.
        File.WriteAllText(Path.Combine(legacy, "settings.json"), """{"Technique":1,"IntervalSeconds":20}""");
        var store = new SettingsStore(Path.Combine(Folder, "current"), legacy);

        var loaded = store.Load(out var warning);

        Assert.Null(warning);
        Assert.Equal((TechniqueKind.BluetoothBattery, 20), (loaded.Technique, loaded.IntervalSeconds));
        // A store given only the current folder reads the same settings. This proves that Load
        // wrote a copy there and did not just read the legacy file.
        Assert.Equal(loaded, new SettingsStore(store.DirectoryPath).Load(out _));
    }

    [Fact]
    public void An_unreadable_settings_file_starts_with_everything_off_and_a_warning()
    {
        // Truncated JSON makes deserialization fail, and Load must fall back instead of throwing.
        File.WriteAllText(Path.Combine(Folder, "settings.json"), "{ not json");

        var loaded = new SettingsStore(Folder).Load(out var warning);

        Assert.Equal(TechniqueKind.Off, loaded.Technique);
        Assert.StartsWith("Settings could not be read; starting with all techniques off.", warning);
    }

    // Each case also carries every condition of lower priority, so only the first check may decide.
    [Theory]
    [InlineData("Log broken", true, false, true, "failed", ActivityState.Error, "Log broken")]
    [InlineData(null, true, false, true, "searching", ActivityState.Off, "Search stopped after five attempts.")]
    [InlineData(null, false, false, true, "failed", ActivityState.Paused, "No licence")]
    [InlineData(null, false, true, true, "failed", ActivityState.Paused, "Waiting for Windows to resume.")]
    [InlineData(null, false, true, false, "searching", ActivityState.Searching, TrayState.SearchingDetail)]
    [InlineData(null, false, true, false, "failed", ActivityState.Error, "Device failed")]
    [InlineData(null, false, true, false, "ok", ActivityState.Active, "Your dialpad is responding.")]
    [InlineData(null, false, true, false, null, ActivityState.Searching, TrayState.SearchingDetail)]
    public void Tray_state_follows_its_priority_order(string? error, bool off, bool entitled, bool suspended, string? result, ActivityState activity, string detail)
    {
        // null stands for no probe yet, and the null-forgiving operator below passes it into the
        // snapshot.
        var last = result switch
        {
            "ok" => new ProbeResult(true, "Replied"),
            "failed" => new ProbeResult(false, "Device failed"),
            "searching" => new ProbeResult(false, "Not found", Searching: true),
            _ => null
        };
        // Without entitlement the snapshot carries the reason "No licence", which the third case
        // expects as its detail.
        var snapshot = new KeeperSnapshot(off ? TechniqueKind.Off : TechniqueKind.HidPing, suspended, false, "", null, null, 0, 0, 0, last!, entitled, entitled ? null : "No licence");

        var state = TrayState.From(snapshot, error);

        Assert.Equal(activity, state.Activity);
        // StartsWith is used because the detail may carry more text after the expected opening.
        Assert.StartsWith(detail, state.Detail);
    }

    [Theory]
    [InlineData(-1, null, false)]
    [InlineData(100, null, true)]
    [InlineData(0, 360, true)]
    [InlineData(50, 361, false)]
    public void A_battery_reading_needs_a_percentage_and_ages_after_six_hours(int percent, int? minutesSinceReport, bool usable)
    {
        var reported = new DateTimeOffset(2026, 3, 2, 8, 0, 0, TimeSpan.Zero);
        // With no report time, now is thirty days later. The 100% case still counts as usable, so
        // a reading without a report time never ages.
        var now = reported.AddMinutes(minutesSinceReport ?? 60 * 24 * 30);

        // Create rejects -1 outright. 360 minutes is exactly six hours and still fresh, while 361
        // is old.
        var reading = BatteryReading.Create(percent, minutesSinceReport is null ? null : reported, now);

        Assert.Equal(usable, reading is not null && !reading.IsOld(now));
    }

    [Theory]
    [InlineData(1_048_576, false)]
    [InlineData(1_048_577, true)]
    public void The_log_moves_aside_once_it_passes_one_MiB(int size, bool rotated)
    {
        var log = new AppLog(Folder);
        // 1,048,576 bytes is exactly one MiB. That size is kept, and one byte more moves the file
        // aside before the write.
        File.WriteAllBytes(log.FilePath, new byte[size]);

        log.Write("next line");

        Assert.Equal(rotated, File.Exists(log.FilePath + ".previous"));
        // After the move the new file holds only the new line, so it is shorter than the padding
        // written here.
        Assert.Equal(rotated, new FileInfo(log.FilePath).Length < size);
        Assert.EndsWith("next line", log.RecentText);
    }
}
