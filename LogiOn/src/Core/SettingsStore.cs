/*
 * Loads and saves AppSettings as indented JSON in settings.json, reading a legacy directory's file
 * once when the current one is missing and copying it forward. Load always returns validated
 * settings: a missing file gives defaults, while unreadable or malformed content gives Technique
 * Off plus a warning.
 */
using System.Text.Json;

namespace LogiOn.Core;

public sealed class SettingsStore
{
    public SettingsStore(string directory, string? legacyDirectory = null)
    { DirectoryPath = Path.GetFullPath(directory); this.legacyDirectory = legacyDirectory; }
    public string DirectoryPath { get; }
    public string SettingsPath => Path.Combine(DirectoryPath, "settings.json");
    public AppSettings Load(out string? warning)
    {
        warning = null;
        try
        {
            var path = SettingsPath;
            if (!File.Exists(path) && legacyDirectory is not null) path = Path.Combine(legacyDirectory, "settings.json");
            // No file in either place means a first run, so defaults with HidPing running are
            // returned and no warning is set.
            if (!File.Exists(path)) return new();
            // A JSON null literal deserializes to null and is treated as malformed through this
            // JsonException.
            var loaded = (JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path)) ?? throw new JsonException("Settings must contain an object.")).Validated();
            // A file read from the legacy location is copied to the current one so later loads use
            // it; when the copy fails the settings read are kept and the next load copies again.
            if (path != SettingsPath)
                try { Save(loaded); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
            return loaded;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        { warning = "Settings could not be read; starting with all techniques off. " + exception.Message; return new() { Technique = TechniqueKind.Off }; }
    }
    /// <summary>
    /// Unlike the migration inside Load, I/O errors here propagate to the caller.
    /// </summary>
    public void Save(AppSettings settings)
    {
        Directory.CreateDirectory(DirectoryPath);
        // Writing to a .tmp file and then moving it over the target means settings.json is only
        // ever replaced by a fully written file.
        var temporary = SettingsPath + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(settings.Validated(), new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temporary, SettingsPath, true);
    }
    private readonly string? legacyDirectory;
}
