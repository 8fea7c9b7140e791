namespace RalvoLin;

/// <summary>
/// Every interface language the shell knows by name, in the order the picker
/// offers them.
/// </summary>
public enum AppLanguage
{
    /// <summary>Follow the Windows display language.</summary>
    System = 0,
    SimplifiedChinese = 1,
    TraditionalChinese = 2,
    English = 3,
    Spanish = 4,
    Portuguese = 5,
    French = 6,
    German = 7,
    Japanese = 8,
    Korean = 9,
    Russian = 10,
    Arabic = 11,
    Hindi = 12,
    Bengali = 13,
    Urdu = 14,
    Indonesian = 15,
    Vietnamese = 16,
    Turkish = 17,
    Italian = 18,
    Thai = 19,
    Dutch = 20,
    Polish = 21,
}

/// <summary>Code, local name and writing direction of each language.</summary>
public static class AppLanguages
{
    /// <summary>
    /// Enum.GetValues returns values in ascending numeric order, so the picker follows the enum
    /// numbers and System comes first.
    /// </summary>
    public static IReadOnlyList<AppLanguage> All { get; } = Enum.GetValues<AppLanguage>();

    /// <summary>
    /// The tag used for the table file name and for the saved preference.
    /// </summary>
    public static string Code(this AppLanguage language) => language switch
    {
        AppLanguage.System => "system",
        AppLanguage.SimplifiedChinese => "zh-Hans",
        AppLanguage.TraditionalChinese => "zh-Hant",
        AppLanguage.English => "en",
        AppLanguage.Spanish => "es",
        AppLanguage.Portuguese => "pt-BR",
        AppLanguage.French => "fr",
        AppLanguage.German => "de",
        AppLanguage.Japanese => "ja",
        AppLanguage.Korean => "ko",
        AppLanguage.Russian => "ru",
        AppLanguage.Arabic => "ar",
        AppLanguage.Hindi => "hi",
        AppLanguage.Bengali => "bn",
        AppLanguage.Urdu => "ur",
        AppLanguage.Indonesian => "id",
        AppLanguage.Vietnamese => "vi",
        AppLanguage.Turkish => "tr",
        AppLanguage.Italian => "it",
        AppLanguage.Thai => "th",
        AppLanguage.Dutch => "nl",
        _ => "pl",
    };

    /// <summary>
    /// A null, unknown or blank code matches nothing, so FirstOrDefault yields the default value 0,
    /// which is System. Trim lets a saved value with a trailing newline still match.
    /// </summary>
    public static AppLanguage FromCode(string code) =>
        All.FirstOrDefault(language =>
            string.Equals(Code(language), code?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>The language's own name; only the "follow system" entry is translated.</summary>
    public static string NativeName(this AppLanguage language) => language switch
    {
        AppLanguage.System => Loc.L("跟随系统"),
        AppLanguage.SimplifiedChinese => "简体中文",
        AppLanguage.TraditionalChinese => "繁體中文",
        AppLanguage.English => "English",
        AppLanguage.Spanish => "Español",
        AppLanguage.Portuguese => "Português (Brasil)",
        AppLanguage.French => "Français",
        AppLanguage.German => "Deutsch",
        AppLanguage.Japanese => "日本語",
        AppLanguage.Korean => "한국어",
        AppLanguage.Russian => "Русский",
        AppLanguage.Arabic => "العربية",
        AppLanguage.Hindi => "हिन्दी",
        AppLanguage.Bengali => "বাংলা",
        AppLanguage.Urdu => "اردو",
        AppLanguage.Indonesian => "Bahasa Indonesia",
        AppLanguage.Vietnamese => "Tiếng Việt",
        AppLanguage.Turkish => "Türkçe",
        AppLanguage.Italian => "Italiano",
        AppLanguage.Thai => "ไทย",
        AppLanguage.Dutch => "Nederlands",
        _ => "Polski",
    };

    /// <summary>Whether a language is read right to left - only Arabic and Urdu are.</summary>
    public static bool IsRightToLeft(this AppLanguage language) =>
        language is AppLanguage.Arabic or AppLanguage.Urdu;

    /// <summary>
    /// The first preferred language RalvoLin actually has - within a family, a
    /// <c>fr-CA</c> user gets <see cref="AppLanguage.French"/>.
    ///
    /// <c>zh-Hant/-TW/-HK/-MO</c> is Traditional, every other <c>zh</c> Simplified. Any
    /// <c>pt</c> tag is Portuguese. When nothing matches, English is used.
    /// </summary>
    public static AppLanguage Detect(IEnumerable<string> preferred)
    {
        foreach (var tag in preferred)
        {
            // "zh_TW" and " ZH-tw " both become "zh-tw". A blank tag, such as an empty culture
            // name, is skipped.
            var normalized = tag.Trim().ToLowerInvariant().Replace('_', '-');
            if (normalized.Length == 0)
                continue;
            // These Traditional checks must come before the plain "zh" test below, because every
            // one of these tags also passes it.
            if (normalized.StartsWith("zh-hant", StringComparison.Ordinal)
                || normalized.StartsWith("zh-tw", StringComparison.Ordinal)
                || normalized.StartsWith("zh-hk", StringComparison.Ordinal)
                || normalized.StartsWith("zh-mo", StringComparison.Ordinal))
                return AppLanguage.TraditionalChinese;
            if (normalized.StartsWith("zh", StringComparison.Ordinal))
                return AppLanguage.SimplifiedChinese;

            var primary = normalized.Split('-')[0];
            // Any pt region, "pt-PT" included, lands on the single Brazilian table.
            if (primary == "pt")
                return AppLanguage.Portuguese;
            // System is excluded because FirstOrDefault also returns it on no match, so it doubles
            // as the "not found" result checked next. Chinese tags never reach this point.
            var family = All.FirstOrDefault(language =>
                language != AppLanguage.System
                && string.Equals(Code(language).Split('-')[0], primary, StringComparison.OrdinalIgnoreCase));
            if (family != AppLanguage.System)
                return family;
        }

        // This is also the result for an empty sequence.
        return AppLanguage.English;
    }
}
