/*
 * Checks L10n in three ways. Stored language choices are normalized, cultures map to shipped
 * catalogs, and messages are matched through catalog templates when they hold numbers or trailing
 * text.
 */
using System.Globalization;
using LogiOn.Localization;

namespace LogiOn.Tests;

public sealed class L10nTests : IDisposable
{
    /// <summary>
    /// L10n keeps the active language process-wide, so each test restores English afterwards.
    /// </summary>
    public void Dispose() => L10n.Configure("en");

    [Theory]
    [InlineData(null, "system")]
    [InlineData("ZH-HANS", "zh-Hans")]
    [InlineData("pt", "system")]
    public void Stored_language_preferences_are_normalized(string? stored, string expected)
        => Assert.Equal(expected, L10n.ValidatePreference(stored));

    [Theory]
    [InlineData("zh-CN", "zh-Hans")]
    [InlineData("zh-TW", "en")]
    [InlineData("de-AT", "de")]
    public void A_culture_resolves_to_a_shipped_catalog(string culture, string expected)
        => Assert.Equal(expected, L10n.Resolve(CultureInfo.GetCultureInfo(culture)));

    [Fact]
    public void Messages_with_numbers_are_translated_through_their_templates_and_unknown_text_stays_English()
    {
        L10n.Configure("de");
        var days = L10n.Catalog("de")["{0} days left for trial"];
        var http = L10n.Catalog("de")["The licensing server returned HTTP {0}. Check the licensing log or try again later."];
        var prefix = L10n.Catalog("de")["Could not save preferences: "];

        // The expected text is built from the catalog's own template with the same number, so the
        // test holds whatever the translation says.
        Assert.Equal(string.Format(days, 3), L10n.Message("3 days left for trial"));
        Assert.Equal(string.Format(http, 503), L10n.Message("The licensing server returned HTTP 503. Check the licensing log or try again later."));
        // Free text after a known prefix is kept untranslated.
        Assert.Equal(prefix + "disk full", L10n.Message("Could not save preferences: disk full"));
        Assert.Equal("Not in any catalog", L10n.T("Not in any catalog"));
    }
}
