/*
 * Loads UI strings from JSON files named by language code in a "languages" folder and looks them
 * up by key. Initialize must run first: it loads the English file as a fallback table and picks a
 * language from the request, the system UI culture or English. It then fills the active table,
 * copying the fallback table when English is chosen or the chosen file fails to load. Get resolves
 * a key through the active table, then the fallback table, then the key itself. Both tables are
 * guarded by one lock.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace zensaRix.Services;

public static class LocalizationManager
{
    private const string FallbackLanguage = "en";
    private const string LanguageNameKey = "LanguageName";
    private static readonly Lock Gate = new();
    /// <summary>
    /// Ordinal comparison makes translation keys case-sensitive.
    /// </summary>
    private static readonly Dictionary<string, string> Fallback = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, string> Active = new(StringComparer.Ordinal);

    /// <summary>
    /// Computed on each access, so every use probes the file system again.
    /// </summary>
    private static string Folder => ResolveFolder();

    public static string CurrentLanguage { get; private set; } = FallbackLanguage;

    /// <summary>
    /// A code that is not a valid culture name falls back to en-US instead of throwing.
    /// </summary>
    public static CultureInfo CurrentCulture
    {
        get
        {
            try
            {
                return CultureInfo.GetCultureInfo(CurrentLanguage);
            }
            catch
            {
                return CultureInfo.GetCultureInfo("en-US");
            }
        }
    }

    public static string Initialize(string? preferredLanguage)
    {
        lock (Gate)
        {
            Directory.CreateDirectory(Folder);

            // Reloaded on every call; if en.json is missing or invalid, this table stays empty and
            // lookups fall through to the key.
            LoadFromFile(FallbackLanguage, Fallback);

            var resolvedLanguage = ResolveLanguage(preferredLanguage);
            // The file loads straight into Active, so a failed load leaves it cleared, and the
            // copy below then refills it.
            if (!string.Equals(resolvedLanguage, FallbackLanguage, StringComparison.OrdinalIgnoreCase) &&
                LoadFromFile(resolvedLanguage, Active))
            {
                CurrentLanguage = resolvedLanguage;
                return CurrentLanguage;
            }

            Active.Clear();
            foreach (var item in Fallback)
            {
                Active[item.Key] = item.Value;
            }

            CurrentLanguage = FallbackLanguage;
            return CurrentLanguage;
        }
    }

    public static string Get(string key, params object[] args)
    {
        var pattern = Resolve(key);
        // Without arguments the pattern is returned as is, so literal braces in it need no
        // escaping.
        if (args.Length == 0)
        {
            return pattern;
        }

        try
        {
            return string.Format(CurrentCulture, pattern, args);
        }
        catch (FormatException)
        {
            return pattern;
        }
    }

    /// <summary>
    /// Example: with en.json and de.json present, the request "de_AT" normalizes to "de-AT", finds
    /// no exact match, and then matches its prefix "de". An unmatched request falls through to the
    /// system culture, then English, then the first file found.
    /// </summary>
    public static string ResolveLanguage(string? requested)
    {
        var supported = GetSupportedLanguages();
        if (!string.IsNullOrWhiteSpace(requested))
        {
            var direct = ResolveAvailableLanguage(supported, requested);
            if (direct is not null)
            {
                return direct;
            }
        }

        // Tries the full culture name, such as "fr-CA", before its two-letter language, "fr".
        var culture = CultureInfo.CurrentUICulture;
        var systemMatch = ResolveAvailableLanguage(supported, culture.Name) ??
            ResolveAvailableLanguage(supported, culture.TwoLetterISOLanguageName);
        if (systemMatch is not null)
        {
            return systemMatch;
        }

        return ResolveAvailableLanguage(supported, FallbackLanguage) ??
            supported.FirstOrDefault() ??
            FallbackLanguage;
    }

    /// <summary>
    /// Rebuilt from disk on each call, parsing every file to read its display name, and sorted by
    /// code ignoring case. A missing folder, or a folder with no JSON files, yields English alone.
    /// </summary>
    public static IReadOnlyList<LanguageInfo> GetAvailableLanguages()
    {
        var folder = Folder;
        if (!Directory.Exists(folder))
        {
            return [new LanguageInfo(FallbackLanguage, "English")];
        }

        var languages = Directory.GetFiles(folder, "*.json")
            .Select(path => (path, code: Path.GetFileNameWithoutExtension(path)))
            .Where(language => !string.IsNullOrWhiteSpace(language.code))
            .Select(language => new LanguageInfo(language.code, ReadLanguageName(language.path, language.code)))
            .OrderBy(language => language.Code, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        return languages.Length == 0 ? [new LanguageInfo(FallbackLanguage, "English")] : languages;
    }

    public static IReadOnlyList<string> GetSupportedLanguages()
    {
        var languages = new List<string>();
        languages.AddRange(GetAvailableLanguages().Select(language => language.Code));
        return languages.AsReadOnly();
    }

    /// <summary>
    /// For an unlisted code, this falls back to the culture's native name, and then to the code
    /// itself.
    /// </summary>
    public static string GetLanguageDisplayName(string languageCode)
    {
        var language = GetAvailableLanguages()
            .FirstOrDefault(item => string.Equals(item.Code, languageCode, StringComparison.OrdinalIgnoreCase));

        if (language is not null)
        {
            return language.Name;
        }

        try
        {
            return CultureInfo.GetCultureInfo(languageCode).NativeName;
        }
        catch
        {
            return languageCode;
        }
    }

    internal static IReadOnlyDictionary<string, string> LoadTranslationsForTesting(string languageCode) =>
        LoadLanguageFile(Path.Combine(Folder, $"{languageCode}.json")) ??
        new Dictionary<string, string>(StringComparer.Ordinal);

    private static string Resolve(string key)
    {
        lock (Gate)
        {
            if (Active.TryGetValue(key, out var value))
            {
                return value;
            }

            // A key missing from both tables is returned as itself, so untranslated text shows its
            // key.
            return Fallback.TryGetValue(key, out value) ? value : key;
        }
    }

    private static bool LoadFromFile(string languageCode, Dictionary<string, string> target)
    {
        // Clearing first means a failed load leaves the table empty rather than holding stale
        // entries.
        target.Clear();
        var translations = LoadLanguageFile(Path.Combine(Folder, $"{languageCode}.json"));
        if (translations is null)
        {
            return false;
        }

        foreach (var item in translations)
        {
            target[item.Key] = item.Value;
        }

        return true;
    }

    private static Dictionary<string, string>? LoadLanguageFile(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            var json = File.ReadAllText(path);
            // Any read or parse error, including values that are not strings, yields null, as does
            // a file containing JSON null.
            return JsonSerializer.Deserialize<Dictionary<string, string>>(json);
        }
        catch
        {
            return null;
        }
    }

    private static string ReadLanguageName(string path, string fallback)
    {
        var translations = LoadLanguageFile(path);
        if (translations is not null &&
            translations.TryGetValue(LanguageNameKey, out var name) &&
            !string.IsNullOrWhiteSpace(name))
        {
            return name;
        }

        try
        {
            return CultureInfo.GetCultureInfo(fallback).NativeName;
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Matching has three steps, each ignoring case: the exact code, then the part before the first
    /// hyphen, then the two-letter language of the named culture.
    /// </summary>
    private static string? ResolveAvailableLanguage(IReadOnlyList<string> available, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var normalized = value.Trim().Replace('_', '-');
        var exact = available.FirstOrDefault(language =>
            string.Equals(language, normalized, StringComparison.OrdinalIgnoreCase));
        if (exact is not null)
        {
            return exact;
        }

        var separator = normalized.IndexOf('-');
        // A separator above zero skips values that begin with a hyphen.
        if (separator > 0)
        {
            var shortCode = normalized[..separator];
            var shortMatch = available.FirstOrDefault(language =>
                string.Equals(language, shortCode, StringComparison.OrdinalIgnoreCase));
            if (shortMatch is not null)
            {
                return shortMatch;
            }
        }

        try
        {
            var culture = CultureInfo.GetCultureInfo(normalized);
            return available.FirstOrDefault(language =>
                string.Equals(language, culture.TwoLetterISOLanguageName, StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Prefers the folder beside the executable, then walks up each parent directory looking for a
    /// "languages" folder that contains en.json. If none is found, it returns the folder beside the
    /// executable, which Initialize then creates.
    /// </summary>
    private static string ResolveFolder()
    {
        var folder = Path.Combine(AppContext.BaseDirectory, "languages");
        if (File.Exists(Path.Combine(folder, $"{FallbackLanguage}.json")))
        {
            return folder;
        }

        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory is not null; directory = directory.Parent)
        {
            var candidate = Path.Combine(directory.FullName, "languages");
            if (File.Exists(Path.Combine(candidate, $"{FallbackLanguage}.json")))
            {
                return candidate;
            }
        }

        return folder;
    }
}
