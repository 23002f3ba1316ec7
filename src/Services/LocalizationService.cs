/*
 * Turns a static localization manager into an observable service that UI code can bind to. The
 * constructor loads the saved settings, starts the manager with the stored language, and saves
 * back the language the manager resolved if it differs. Setting SelectedLanguage resolves the
 * value, saves it, restarts the manager and raises LanguageChanged. The lookup and naming helpers
 * always read the manager's current language.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using zensaRix.Models;
using Windows.Media;
using Windows.Media.Control;

namespace zensaRix.Services;

public sealed record LanguageInfo(string Code, string Name);

public sealed class LocalizationService : ObservableObject
{
    private readonly AppSettings _settings;
    private string _selectedLanguage;

    public LocalizationService()
    {
        _settings = SettingsManager.Load();
        _selectedLanguage = LocalizationManager.Initialize(_settings.Language);

        if (!string.Equals(_settings.Language, _selectedLanguage, StringComparison.OrdinalIgnoreCase))
        {
            // The resolved code is written through a freshly loaded settings object and also
            // copied into the cached _settings, so a stored code that the manager replaced is
            // overwritten on disk.
            var settings = SettingsManager.Load();
            settings.Language = _selectedLanguage;
            _settings.Language = _selectedLanguage;
            SettingsManager.Save(settings);
        }
    }

    public event EventHandler? LanguageChanged;

    public string SelectedLanguage
    {
        get => _selectedLanguage;
        set
        {
            var resolved = LocalizationManager.ResolveLanguage(value);
            // The check runs after resolving and ignores case, so a value that differs from the
            // current one only in letter case saves nothing and raises no events.
            if (string.Equals(_selectedLanguage, resolved, StringComparison.OrdinalIgnoreCase))
                return;
            if (!SetProperty(ref _selectedLanguage, resolved))
                return;

            var settings = SettingsManager.Load();
            settings.Language = resolved;
            _settings.Language = resolved;
            SettingsManager.Save(settings);
            // The manager is restarted before LanguageChanged fires, so handlers that call T or
            // Culture already see the new language.
            LocalizationManager.Initialize(resolved);
            LanguageChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public IReadOnlyList<LanguageInfo> AvailableLanguages => LocalizationManager.GetAvailableLanguages();

    public CultureInfo Culture => LocalizationManager.CurrentCulture;

    public string T(string key) => LocalizationManager.Get(key);

    /// <summary>
    /// The args are formatted with the current culture, and string.Format throws FormatException if
    /// the translated text refers to more placeholders than there are args.
    /// </summary>
    public string Format(string key, params object[] args) =>
        string.Format(Culture, LocalizationManager.Get(key), args);

    public string LanguageName(string languageCode) =>
        LocalizationManager.GetLanguageDisplayName(languageCode);

    public string ThemeName(AppTheme theme) => theme switch
    {
        AppTheme.Light => T("ThemeLight"),
        AppTheme.Dark => T("ThemeDark"),
        _ => T("ThemeAuto")
    };

    public string TransportModeName(TransportCommandMode mode) => mode switch
    {
        TransportCommandMode.LegacyMediaKeys => T("TransportLegacyMediaKeys"),
        TransportCommandMode.SendInputMediaKeys => T("TransportSendInputMediaKeys"),
        TransportCommandMode.ScanCodeMediaKeys => T("TransportScanCodeMediaKeys"),
        TransportCommandMode.Gsmtc => T("TransportGsmtc"),
        _ => T("TransportAppCommand")
    };

    public string RepeatModeName(MediaPlaybackAutoRepeatMode mode) => mode switch
    {
        MediaPlaybackAutoRepeatMode.Track => T("RepeatTrack"),
        MediaPlaybackAutoRepeatMode.List => T("RepeatList"),
        _ => T("RepeatOff")
    };

    /// <summary>
    /// A status not listed here falls back to the enum's own name instead of a translated key.
    /// </summary>
    public string PlaybackStatusName(GlobalSystemMediaTransportControlsSessionPlaybackStatus status) => status switch
    {
        GlobalSystemMediaTransportControlsSessionPlaybackStatus.Closed => T("StatusClosed"),
        GlobalSystemMediaTransportControlsSessionPlaybackStatus.Opened => T("StatusOpened"),
        GlobalSystemMediaTransportControlsSessionPlaybackStatus.Changing => T("StatusChanging"),
        GlobalSystemMediaTransportControlsSessionPlaybackStatus.Stopped => T("StatusStopped"),
        GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing => T("StatusPlaying"),
        GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused => T("StatusPaused"),
        _ => status.ToString()
    };

    /// <summary>
    /// This changes the shared manager's language but leaves the settings and every instance's
    /// SelectedLanguage as they are.
    /// </summary>
    internal static string TranslateForTesting(string languageCode, string key)
    {
        LocalizationManager.Initialize(languageCode);
        return LocalizationManager.Get(key);
    }

    internal static string ResolveLanguageForTesting(string? languageCode) => LocalizationManager.ResolveLanguage(languageCode);
}
