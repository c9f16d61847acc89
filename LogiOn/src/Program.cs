/*
 * Parses the command line and sends the process down one path: smoke tests or a battery-cache
 * read, asset export, help text, bounded device probes and diagnostics, or the single-instance
 * tray app. The language is configured first, so every later message can be localized. Two named
 * mutexes make sure no other LogiOn or LogiWakeup instance is running before probes or the tray
 * start. A second plain launch signals the running instance to show itself instead. CLI commands
 * run inside RunWithMessageLoop so their awaits resume on a WinForms message-loop thread, and
 * GetOption and ReadNumber throw ArgumentException on bad option values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using LogiOn.Localization;

namespace LogiOn;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // "system" is used when --language is absent; a --language with no value throws here,
        // before any other mode runs.
        L10n.Configure(GetOption(args, "--language") ?? "system");

        if (args.Contains("--ui-smoke-test") || args.Contains("--localization-smoke-test"))
        {
            // WinForms needs this set before any control is created, so it comes before
            // Initialize; UI-thread exceptions then go to Application.ThreadException instead of
            // ending the process.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        }

        ApplicationConfiguration.Initialize();

        // These three modes return before the mutex checks, so they can run while the tray app is
        // running.
        if (args.Contains("--ui-smoke-test") || args.Contains("--localization-smoke-test") || args.Contains("--battery-cache"))
        {
            return RunWithMessageLoop(() => RunCommandAsync(args));
        }

        // Export also runs without taking the mutexes and exits with 0.
        var exportDirectory = GetOption(args, "--export-assets");
        if (exportDirectory is not null)
        {
            LogiOn.UI.AssetExporter.Export(exportDirectory);
            return 0;
        }

        // Only --help is matched case-insensitively; every other flag must match exactly.
        if (args.Contains("--help", StringComparer.OrdinalIgnoreCase))
        {
            Console.WriteLine("LogiOn 2.0 [--show] [--data-dir PATH]\n  --diagnose [--output FILE]\n  --battery-cache [--output FILE]\n  --probe battery|connection|both|hid [--count 1..120] [--interval 2..30] [--output FILE]\n  --ui-smoke-test --output IMAGE.png [--preview-seconds 0..300]\n  --localization-smoke-test --output DIRECTORY [--language en|de|es|fr|ja|zh-Hans]\n  --export-assets DIRECTORY\nProbes are read-only device queries. No startup or system power settings are changed by CLI commands.");
            return 0;
        }

        // The mutex is created already owned. firstInstance is false when another process in this
        // session already created it. The using keeps it held until Main returns, which covers the
        // whole Application.Run.
        using var mutex = new Mutex(true, @"Local\LogiOn", out var firstInstance);
        if (!firstInstance)
        {
            // A plain launch asks the running instance to show its window by setting its event. If
            // the event does not exist, the code falls through to the message.
            if (!args.Contains("--probe") && !args.Contains("--diagnose"))
            {
                try
                {
                    using var show = EventWaitHandle.OpenExisting(@"Local\LogiOn.Show");
                    show.Set();
                    return 0;
                }
                catch (WaitHandleCannotBeOpenedException) { }
            }
            // Any argument starting with "--" counts as a CLI call and gets console output; a bare
            // launch gets a dialog. Exit code 2 separates "already running" from the 1 used for
            // failures.
            if (args.Any(arg => arg.StartsWith("--", StringComparison.Ordinal)))
            {
                Console.Error.WriteLine("LogiOn is already running. Use its tray icon; exit it before running command-line probes.");
            }
            else
            {
                MessageBox.Show(L10n.T("LogiOn is already running. Use its tray icon; exit it before running command-line probes."), "LogiOn");
            }
            return 2;
        }
        // The legacy name is held alongside the new one for the same lifetime.
        using var previousMutex = new Mutex(true, @"Local\LogiWakeup", out var previousInstance);
        if (!previousInstance)
        {
            if (args.Contains("--probe") || args.Contains("--diagnose")) Console.Error.WriteLine("Please quit the previous LogiWakeup app from its tray menu, then open LogiOn.");
            else MessageBox.Show(L10n.T("Please quit the previous LogiWakeup app from its tray menu, then open LogiOn."), "LogiOn", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 2;
        }

        if (args.Contains("--diagnose") || args.Contains("--probe") || args.Contains("--ui-smoke-test"))
        {
            // Run the commands from an idle continuation on the message-loop
            // thread so their awaited continuations come back to this thread.
            return RunWithMessageLoop(() => RunCommandAsync(args));
        }
        // With no --data-dir, data lives in LocalApplicationData\LogiOn.
        var dataDirectory = GetOption(args, "--data-dir") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LogiOn");
        // The legacy data directory is only passed on when no custom data
        // directory was given.
        string? legacyDataDirectory = GetOption(args, "--data-dir") is null
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LogiWakeup")
            : null;
        // --show is passed to the tray context as a flag.
        using var context = new LogiOn.UI.TrayContext(dataDirectory, args.Contains("--show"), legacyDataDirectory);
        Application.Run(context);
        return 0;
    }
    private static int RunWithMessageLoop(Func<Task<int>> command)
    {
        // Stays 1 if the command throws.
        var exitCode = 1;
        // WinForms installs its synchronization context when the first control is created.
        // Touching Handle also creates the window on this thread before the loop starts.
        using var pump = new Control();
        _ = pump.Handle;
        using var context = new ApplicationContext();
        // Give the CLI commands a real UI synchronization context. The idle
        // handler removes itself before the command runs, and the message
        // loop ends once the command has finished.
        EventHandler? run = null;
        run = async (_, _) =>
        {
            // Unsubscribing before the first await stops later idle events from starting the
            // command a second time.
            Application.Idle -= run;
            try
            {
                exitCode = await command();
            }
            catch (Exception error)
            {
                Console.Error.WriteLine(error);
            }
            finally
            {
                // Ends Application.Run on both success and failure, so the method can return.
                context.ExitThread();
            }
        };
        Application.Idle += run;
        Application.Run(context);
        return exitCode;
    }

    private static async Task<int> RunCommandAsync(string[] args)
    {
        if (args.Contains("--localization-smoke-test"))
        {
            await LogiOn.UI.LocalizationSmokeTest.RunAsync(GetOption(args, "--output") ?? throw new ArgumentException("--output DIRECTORY is required"));
            return 0;
        }
        var lines = new List<string>();
        var output = GetOption(args, "--output");
        // Each line gets an ISO-8601 round-trip timestamp. When --output is given, the whole list
        // so far is rewritten to the file on every call, so an interrupted run still leaves a
        // complete log of what ran.
        void Emit(string value)
        {
            var line = $"{DateTimeOffset.Now:O} {value}";
            lines.Add(line);
            Console.WriteLine(line);
            if (output is not null)
            {
                var path = Path.GetFullPath(output);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllLines(path, lines);
            }
        }

        if (args.Contains("--ui-smoke-test"))
        {
            if (output is null) throw new ArgumentException("--ui-smoke-test requires --output IMAGE.png");
            await LogiOn.UI.UiSmokeTest.RunAsync(output, ReadNumber(args, "--preview-seconds", 0, 0, 300));
            return 0;
        }

        if (args.Contains("--battery-cache"))
        {
            var reading = await LogiOn.Hardware.WindowsBatteryReader.ReadAsync(new LogiOn.Core.AppSettings());
            // A null reading is reported and mapped to exit code 1.
            Emit(reading is not null ? $"Windows battery cache: {reading.Percent}%; reported {reading.ReportedAt:O}. No device commands sent." : "Windows battery cache is unavailable for a single identified dialpad. No device commands sent.");
            return reading is not null ? 0 : 1;
        }

        if (args.Contains("--diagnose"))
        {
            Emit("Descriptor-only discovery. No keep-awake commands are sent.");
            Emit(await LogiOn.Hardware.BluetoothDiscovery.DescribeDevicesAsync());
            Emit(LogiOn.Hardware.HidPingTechnique.DescribeDevices());
            return 0;
        }

        // Matching is case-insensitive. If --probe is absent, null falls to the default arm and
        // throws.
        var selected = GetOption(args, "--probe")?.ToLowerInvariant() switch
        {
            "battery" => LogiOn.Core.TechniqueKind.BluetoothBattery,
            "connection" => LogiOn.Core.TechniqueKind.BluetoothConnection,
            "both" => LogiOn.Core.TechniqueKind.BluetoothBoth,
            "hid" => LogiOn.Core.TechniqueKind.HidPing,
            _ => throw new ArgumentException("--probe must be battery, connection, both, or hid")
        };
        // Defaults are 1 attempt and a 5 s interval; values outside 1..120 and 2..30 throw.
        var count = ReadNumber(args, "--count", 1, 1, 120);
        var interval = ReadNumber(args, "--interval", 5, 2, 30);
        Emit($"Starting {count} bounded {LogiOn.Core.TechniqueCatalog.Label(selected)} probe(s); interval {interval}s. Success confirms transport activity only.");

        // await using disposes the technique after the loop, which releases its handles.
        await using var technique = LogiOn.Hardware.TechniqueFactory.Create(new LogiOn.Core.AppSettings { Technique = selected });
        var failures = 0;
        for (var i = 0; i < count; i++)
        {
            // No timeout is passed; each attempt is awaited before the next.
            Emit($"Attempt {i + 1}/{count} starting. Windows Bluetooth I/O can wait for an unavailable device; no overlapping requests.");
            var result = await technique.TickAsync(CancellationToken.None);
            if (!result.Success) failures++;
            Emit($"{(result.Success ? "OK" : "FAIL")}: {result.Summary} {result.Details}");
            // After a failure the wait is at least 15 s. For example, interval 5 waits 15 s and
            // interval 20 waits 20 s. There is no wait after the last attempt.
            if (i + 1 < count) await Task.Delay(TimeSpan.FromSeconds(result.Success ? interval : Math.Max(15, interval)));
        }

        Emit($"Completed: {count - failures} successful, {failures} failed. Connection hold and handles will now be released.");
        // Returns 0 only when every attempt succeeded.
        return failures == 0 ? 0 : 1;
    }
    /// <summary>
    /// An absent option returns fallback. A non-numeric or out-of-range value throws; for example,
    /// --count 0 fails because min is 1.
    /// </summary>
    private static int ReadNumber(string[] args, string name, int fallback, int min, int max)
    {
        var value = GetOption(args, name);
        if (value is null) return fallback;
        if (!int.TryParse(value, out var parsed) || parsed < min || parsed > max) throw new ArgumentException($"{name} must be between {min} and {max}.");
        return parsed;
    }

    /// <summary>
    /// Only the first exact, case-sensitive match is used. A missing trailing value, or a value
    /// starting with "--" (as in --output --count), throws.
    /// </summary>
    private static string? GetOption(string[] args, string name)
    {
        var index = Array.IndexOf(args, name);
        if (index < 0) return null;
        if (index + 1 >= args.Length || args[index + 1].StartsWith("--", StringComparison.Ordinal)) throw new ArgumentException(name + " requires a value.");
        return args[index + 1];
    }
}
