/*
 * Translates UI strings with per-language JSON catalogs that are embedded in the assembly and
 * loaded when the class is first used. Configure turns a stored preference into a culture, sets
 * Language from it, and applies the culture to the process UI culture. T and F look up exact
 * strings in the catalog for Language. Message also handles messages that carry runtime values by
 * matching them to known templates.
 */
using System.Text.RegularExpressions;

namespace LogiOn.Localization;

/// <summary>Runtime translation and culture helpers.</summary>
internal static class L10n
{
    /// <summary>
    /// This is captured at type initialization, before Configure changes CurrentUICulture, so
    /// "system" keeps meaning the culture the process started with.
    /// </summary>
    private static readonly System.Globalization.CultureInfo SystemCulture = System.Globalization.CultureInfo.CurrentUICulture;

    internal static readonly string[] Languages = ["en", "de", "es", "fr", "ja", "zh-Hans"];

    private static readonly Dictionary<string, Dictionary<string, string>> Catalogs = LoadCatalogs();

    public static string Language { get; private set; } = Languages[0];

    /// <summary>Normalizes persisted values to one of the supported language identifiers, or "system".</summary>
    public static string ValidatePreference(string? language)
    {
        if (language == null) return "system";
        // Returns the canonical spelling, so "ZH-HANS" becomes "zh-Hans", while an unsupported
        // value such as "it" becomes "system".
        return Languages.FirstOrDefault(x => x.Equals(language, StringComparison.OrdinalIgnoreCase)) ?? "system";
    }

    internal static string Resolve(System.Globalization.CultureInfo culture)
    {
        // zh-TW reports "zh" as its two-letter name, which is not in Languages, so it falls to
        // "en". By the same rule de-AT gives "de" and pt-BR gives "en".
        if (culture.Name is "zh" or "zh-CN" or "zh-SG" || culture.Name.StartsWith("zh-Hans", StringComparison.OrdinalIgnoreCase)) return "zh-Hans";
        return Languages.Contains(culture.TwoLetterISOLanguageName) ? culture.TwoLetterISOLanguageName : "en";
    }

    public static void Configure(string? preference)
    {
        preference = ValidatePreference(preference);
        System.Globalization.CultureInfo culture = preference == "system" ? SystemCulture : System.Globalization.CultureInfo.GetCultureInfo(preference);
        Language = Resolve(culture);
        System.Globalization.CultureInfo.CurrentUICulture = culture;
        System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = culture;
    }

    /// <summary>
    /// Language only ever holds a value returned by Resolve, so the indexer finds a catalog. A
    /// missing entry returns the source text unchanged.
    /// </summary>
    public static string T(string source) => Catalogs[Language].GetValueOrDefault(source, source);

    /// <summary>
    /// Numbers are formatted with CurrentCulture, which Configure leaves untouched.
    /// </summary>
    public static string F(string source, params object?[] values) => string.Format(System.Globalization.CultureInfo.CurrentCulture, T(source), values);

    public static string Message(string source)
    {
        if (Catalogs[Language].TryGetValue(source, out string? exact)) return exact;

        // For "3 days left for trial", the matching template is translated and "3" is inserted
        // back into it.
        Match days = Regex.Match(source, @"^(\d+) (day|days) left for trial$");
        if (days.Success)
            return F(days.Groups[2].Value == "day" ? "{0} day left for trial" : "{0} days left for trial", days.Groups[1].Value);

        Match http = Regex.Match(source, @"^The licensing server returned HTTP (\d{3})\. Check the licensing log or try again later\.$");
        if (http.Success)
            return F("The licensing server returned HTTP {0}. Check the licensing log or try again later.", http.Groups[1].Value);

        // Only the fixed prefix is translated, and the text after it, such as an error detail, is
        // kept verbatim.
        foreach (string prefix in new[] { "Could not save preferences: ", "Could not read startup preference: ", "Preferences apply for this session only. ", "Log file unavailable: " })
        {
            if (source.StartsWith(prefix, StringComparison.Ordinal))
                return T(prefix) + source[prefix.Length..];
        }

        return source;
    }

    /// <summary>
    /// An unsupported language throws KeyNotFoundException.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> Catalog(string language) => Catalogs[language];

    private static Dictionary<string, Dictionary<string, string>> LoadCatalogs()
    {
        System.Reflection.Assembly assembly = typeof(L10n).Assembly;
        return Languages.ToDictionary(language => language, language =>
        {
            using Stream stream = assembly.GetManifestResourceStream($"LogiOn.Localization.Strings.{language}.json") ?? throw new InvalidOperationException($"Missing language resource: {language}");
            return System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? throw new InvalidOperationException($"Invalid language resource: {language}");
        });
    }
}
