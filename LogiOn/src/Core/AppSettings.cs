/*
 * Holds the user's settings as an immutable record. Validated swaps any undefined or out-of-range
 * value for a default, and SetRunning and SelectTechnique return validated copies that switch
 * between Off and the remembered PreferredTechnique.
 */
using LogiOn.Localization;

namespace LogiOn.Core;

public sealed record AppSettings
{
    public TechniqueKind Technique { get; init; } = TechniqueKind.HidPing;
    /// <summary>The user's live-tick preference; Technique=Off remembers but does not touch the device.</summary>
    public TechniqueKind PreferredTechnique { get; init; } = TechniqueKind.HidPing;
    public int IntervalSeconds { get; init; } = 5;
    public string? BluetoothDeviceId { get; init; }
    public ThemePreference Theme { get; init; } = ThemePreference.System;
    public string Language { get; init; } = "system";
    /// <summary>
    /// Only these values survive validation; any other, such as 7, becomes 5.
    /// </summary>
    public static readonly int[] AllowedIntervals = [2, 5, 10, 20, 30];

    public AppSettings Validated() => this with
    {
        Technique = Enum.IsDefined(Technique) ? Technique : TechniqueKind.Off,
        // Off deliberately remembers the last non-Off choice as its resume target
        PreferredTechnique = Enum.IsDefined(Technique) && Technique != TechniqueKind.Off
            ? Technique : Enum.IsDefined(PreferredTechnique) && PreferredTechnique != TechniqueKind.Off
            ? PreferredTechnique : TechniqueKind.HidPing,
        IntervalSeconds = AllowedIntervals.Contains(IntervalSeconds) ? IntervalSeconds : 5,
        BluetoothDeviceId = string.IsNullOrWhiteSpace(BluetoothDeviceId) ? null : BluetoothDeviceId,
        Theme = Enum.IsDefined(Theme) ? Theme : ThemePreference.System,
        Language = L10n.ValidatePreference(Language)
    };
    /// <summary>
    /// Turning off keeps the validated preference so SetRunning(true) resumes it; for example,
    /// BluetoothBoth turned off becomes Technique Off with PreferredTechnique BluetoothBoth.
    /// </summary>
    public AppSettings SetRunning(bool enabled) => (this with { Technique = enabled ? Validated().PreferredTechnique : TechniqueKind.Off, PreferredTechnique = Validated().PreferredTechnique }).Validated();
    /// <summary>
    /// While Off, a choice only updates the preference and never starts a device; selecting Off
    /// itself stops running and, through Validated, resets the preference to HidPing.
    /// </summary>
    public AppSettings SelectTechnique(TechniqueKind kind) => (this with { Technique = Technique == TechniqueKind.Off ? TechniqueKind.Off : kind, PreferredTechnique = kind }).Validated();
}
