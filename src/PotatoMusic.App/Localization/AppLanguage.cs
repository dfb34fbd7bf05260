using System.Collections.Generic;
using System.Globalization;

namespace PotatoMusic.App.Localization;

/// <summary>Supported UI languages. Native names only — never translated.</summary>
public static class AppLanguage
{
    /// <summary>
    /// Stored verbatim in AppSettings.Language and must equal that default.
    /// </summary>
    public const string FollowSystem = "follow";

    public sealed record Option(string Code, string DisplayName);

    public static IReadOnlyList<Option> All { get; } = new[]
    {
        new Option(FollowSystem, ""), // name filled from Loc at display time
        new Option("en", "English"),
        new Option("zh-Hans", "简体中文"),
        new Option("zh-Hant", "繁體中文"),
        new Option("ja", "日本語"),
        new Option("ko", "한국어"),
        new Option("fr", "Français"),
        new Option("de", "Deutsch"),
        new Option("it", "Italiano"),
        new Option("es", "Español"),
        new Option("pt", "Português"),
        new Option("ru", "Русский"),
    };

    /// <summary>
    /// Must list the same codes as All; anything else is read as unsupported.
    /// </summary>
    public static bool IsSupported(string code) => code switch
    {
        FollowSystem or "en" or "es" or "ja" or "ko" or "fr" or "de" or "it" or "pt" or "ru"
            or "zh-Hans" or "zh-Hant" => true,
        _ => false,
    };

    public static string DisplayName(string code)
    {
        if (code == FollowSystem) return Loc.T("language.follow_system");
        foreach (var option in All)
            if (option.Code == code) return option.DisplayName;
        // Unknown codes are shown raw.
        return code;
    }

    /// <summary>
    /// Resolve a CultureInfo's language family to one of our supported codes.
    /// Chinese variant is derived from the culture's script/region markers.
    /// </summary>
    public static string ResolveSystemCode(CultureInfo culture)
    {
        var code = culture.Name; // e.g. "zh-CN", "zh-Hant-TW"
        if (string.IsNullOrEmpty(code))
            code = culture.TwoLetterISOLanguageName;
        // Lowercased, so "zh-Hant-TW" becomes "zh-hant-tw" and the subtag checks below use
        // lowercase.
        code = code.ToLowerInvariant();

        // "zh-TW" contains "-tw" and gives zh-Hant; "zh-CN" or "zh-SG" gives zh-Hans.
        if (code.StartsWith("zh", System.StringComparison.Ordinal))
        {
            // Script subtag (zh-Hant) wins; fall back to simp/trad region heuristics.
            if (code.Contains("hant") || code.Contains("-tw") || code.Contains("-hk") || code.Contains("-mo"))
                return "zh-Hant";
            return "zh-Hans";
        }

        // Prefix match: "pt-BR" gives "pt". The invariant culture has an empty Name and language
        // "iv", so it falls through to "en".
        foreach (var family in new[] { "en", "ja", "ko", "fr", "de", "it", "es", "pt", "ru" })
            if (code.StartsWith(family, System.StringComparison.Ordinal))
                return family;

        return "en"; // predictable fallback for any unsupported locale
    }
}
