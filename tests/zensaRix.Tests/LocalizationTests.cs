/*
 * Checks language lookup: per-key fallback to English, mapping of regional codes, and whether the
 * chosen language survives a new service instance.
 */
using System.Globalization;
using zensaRix.Services;

namespace zensaRix.Tests;

public sealed class LocalizationTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts from reset settings.
    /// </summary>
    public LocalizationTests() => TestSetup.ResetSettings();

    [Fact]
    public void German_gives_German_text_and_missing_keys_fall_back_to_English()
    {
        var partial = Path.Combine(AppContext.BaseDirectory, "languages", "zz.json");
        // A language file that holds only the close text, so every other key has to come from
        // English.
        File.WriteAllText(partial, """{ "LanguageName": "Test", "Close": "Zu" }""");
        try
        {
            Assert.Equal("Schließen", LocalizationService.TranslateForTesting("de", "Close"));
            Assert.Equal("Zu", LocalizationService.TranslateForTesting("zz", "Close"));
            Assert.Equal("Previous", LocalizationService.TranslateForTesting("zz", "Previous"));
        }
        finally
        {
            File.Delete(partial);
            // Leaves the last translation lookup on English after the extra file is deleted.
            LocalizationService.TranslateForTesting("en", "Close");
        }
    }

    [Fact]
    public void Regional_codes_resolve_to_the_language_and_unknown_codes_fall_back()
    {
        // Unknown codes fall back through the system language, so it is pinned here.
        CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("en-US");

        Assert.Equal("de", LocalizationService.ResolveLanguageForTesting("de-AT"));
        Assert.Equal("de", LocalizationService.ResolveLanguageForTesting("de_DE"));
        Assert.Equal("en", LocalizationService.ResolveLanguageForTesting("xx"));
    }

    [Fact]
    public void Chosen_language_is_saved_and_read_back_on_the_next_start()
    {
        var service = new LocalizationService();
        service.SelectedLanguage = "de-CH";

        var next = new LocalizationService();

        // The regional code de-CH is read back as plain de.
        Assert.Equal("de", next.SelectedLanguage);
        Assert.Equal("Weiter", next.T("Next"));
        // Puts English back, because the choice was written to the settings.
        next.SelectedLanguage = "en";
    }
}
