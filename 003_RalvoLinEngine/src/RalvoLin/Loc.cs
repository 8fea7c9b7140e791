using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace RalvoLin;

/// <summary>
/// Localization store. The Simplified-Chinese source strings are the keys, and
/// every other language is a table of source string to translation in
/// <c>Localization/&lt;code&gt;.json</c>.
///
/// Lookup goes language table → English table → the key itself; an entry that
/// was never translated reads as its English, and a new source string still
/// shows something readable before it has been translated.
///
/// Callers pass <c>{0}</c>-style templates; <see cref="Key"/> turns them into
/// <c>%@</c> keys and <see cref="Format"/> fills the arguments in, so a translated
/// template may reorder its arguments with <c>%1$@</c>.
///
/// Readers go through one <b>volatile</b> snapshot rather than two fields, so a
/// lookup landing mid-<see cref="SetPreference"/> translates consistently.
/// </summary>
public static class Loc
{
    /// <summary>
    /// The folder holding the <c>&lt;code&gt;.json</c> tables. Entries with empty
    /// values are skipped; a file that cannot be read or parsed counts as empty.
    /// </summary>
    public static string TableDirectory { get; set; } = Path.Combine(AppContext.BaseDirectory, "Localization");

    /// <summary>The user's saved choice, or <see cref="AppLanguage.System"/>.</summary>
    public static AppLanguage Preference { get; private set; } = AppLanguage.System;

    /// <summary>The language translations are being resolved for right now.</summary>
    public static AppLanguage Language => _state.Language;

    /// <summary>
    /// This follows the resolved language, so System on an Arabic Windows reads right to left.
    /// </summary>
    public static bool IsRightToLeft => AppLanguages.IsRightToLeft(Language);

    /// <summary>Raised when the language changes through <see cref="SetPreference"/>.</summary>
    public static event Action? Changed;

    /// <summary>
    /// Static state kept together in one immutable snapshot - a lookup races
    /// <see cref="SetPreference"/>, and reading two fields would tear across a swap.
    /// Tables are loaded up front, so <see cref="L"/> never touches the file system.
    /// </summary>
    private sealed record State(
        AppLanguage Language,
        IReadOnlyDictionary<string, string> Table,
        IReadOnlyDictionary<string, string> Fallback);

    private static readonly Dictionary<string, string> Empty = new();

    private static volatile State _state = new(AppLanguage.SimplifiedChinese,
        Empty, Empty);

    /// <summary>Read the saved choice and enter that language.</summary>
    public static void Initialize() => Apply(Preference = ReadPreference(), notify: false);

    /// <summary>Switch language, remember the choice, and notify listeners.</summary>
    public static void SetPreference(AppLanguage preference)
    {
        // Comparing the resolved language too means choosing System again still re-applies if
        // Windows' language has changed, or after Use entered another language.
        if (preference == Preference && _state.Language == Resolve(preference))
            return;
        // The language is applied before saving, so listeners see it even when the file write
        // fails.
        Preference = preference;
        Apply(preference, notify: true);
        WritePreference(preference);
    }

    private static void Apply(AppLanguage preference, bool notify)
    {
        // Preference is set by Initialize and SetPreference only, so Use, which saves nothing,
        // leaves the saved choice alone.
        var language = Resolve(preference);
        // The source language has no table of its own - its strings are the keys.
        var table = language == AppLanguage.SimplifiedChinese
            ? Empty : Load(AppLanguages.Code(language));
        // Simplified Chinese needs no fallback because its keys are the text. English would only
        // search its own table twice.
        var fallback = language is AppLanguage.SimplifiedChinese or AppLanguage.English
            ? Empty : Load(AppLanguages.Code(AppLanguage.English));
        _state = new State(language, table, fallback);
        // Changed is raised synchronously on the caller's thread, after the new snapshot is
        // visible.
        if (notify)
            Changed?.Invoke();
    }

    /// <summary>
    /// Enter a language <b>without</b> saving it to the preference file and without
    /// raising <see cref="Changed"/>.
    /// </summary>
    public static void Use(AppLanguage language) => Apply(language, notify: false);

    /// <summary>
    /// The preference as applied - <see cref="AppLanguage.System"/> resolved through
    /// <see cref="AppLanguages.Detect"/> against the Windows UI languages.
    /// </summary>
    public static AppLanguage Resolve(AppLanguage preference)
    {
        if (preference != AppLanguage.System)
            return preference;
        return AppLanguages.Detect(SystemLanguages());
    }

    /// <summary>
    /// Translate a source string into the current language and fill in
    /// <paramref name="args"/> through <see cref="Format"/>. Arguments a template
    /// does not reference are ignored.
    /// </summary>
    public static string L(string source, params object[] args)
    {
        // The snapshot is read once, so both lookups below use the same one even if a swap lands
        // in between.
        var state = _state;
        var key = Key(source);
        // A miss in both tables uses the converted key, so an untranslated "{0} files" with
        // argument 3 still reads "3 files".
        if (!state.Table.TryGetValue(key, out var template)
            && !state.Fallback.TryGetValue(key, out template))
            template = key;
        return Format(template, args);
    }

    /// <summary>
    /// Translate <paramref name="source"/> into <paramref name="language"/>, formatted
    /// like <see cref="L"/>, without touching the current UI language.
    ///
    /// <paramref name="language"/> is <see cref="Resolve">resolved</see> first.
    /// Falls back through English and then the key exactly as the UI does.
    /// </summary>
    public static string In(AppLanguage language, string source, params object[] args)
    {
        // Unlike L, this reads the table files on every call instead of using the loaded snapshot.
        language = Resolve(language);
        var key = Key(source);
        IReadOnlyDictionary<string, string> table = language == AppLanguage.SimplifiedChinese
            ? Empty : Load(AppLanguages.Code(language));
        // When the language is English its table was already searched; Simplified Chinese needs
        // no fallback because its keys are the text.
        if (!table.TryGetValue(key, out var template) && language is not (AppLanguage.English or AppLanguage.SimplifiedChinese))
            Load(AppLanguages.Code(AppLanguage.English)).TryGetValue(key, out template);
        // TryGetValue leaves template null on a miss, which also covers English having no entry.
        if (template == null)
            template = key;
        return Format(template, args);
    }

    /// <summary>One language's table as loaded from disk.</summary>
    public static IReadOnlyDictionary<string, string> TableOf(AppLanguage language) =>
        Load(AppLanguages.Code(language));

    /// <summary>
    /// The separator for the language's own convention as a list - ideographic 、 in the
    /// CJK languages, <c>، </c> in Arabic and Urdu, <c>, </c> everywhere else.
    /// </summary>
    public static string ListSeparator => Language switch
    {
        AppLanguage.SimplifiedChinese or AppLanguage.TraditionalChinese or AppLanguage.Japanese => "、",
        AppLanguage.Arabic or AppLanguage.Urdu => "، ",
        _ => ", ",
    };

    /// <summary>
    /// The table key for a source template: each numeric hole such as <c>{0}</c>
    /// becomes <c>%@</c>, <c>{{</c>/<c>}}</c> collapse to single braces, and
    /// <c>%</c> doubles to <c>%%</c> so that <see cref="Format"/> reads it as a
    /// literal. A brace that does not enclose a number passes through as text.
    /// </summary>
    public static string Key(string source)
    {
        // Without % or {, nothing needs converting and the key is the source itself.
        if (source.IndexOf('%') < 0 && source.IndexOf('{') < 0)
            return source;
        var key = new System.Text.StringBuilder(source.Length + 8);
        for (var i = 0; i < source.Length; i++)
        {
            var character = source[i];
            // "50%" becomes "50%%", which Format prints back as "50%".
            if (character == '%')
                key.Append("%%");
            else if (character == '{' && i + 1 < source.Length && source[i + 1] == '{')
            {
                key.Append('{');
                i++;
            }
            else if (character == '}' && i + 1 < source.Length && source[i + 1] == '}')
            {
                key.Append('}');
                i++;
            }
            else if (character == '{')
            {
                // The number is checked but not kept, so "{1} then {0}" becomes "%@ then %@" and
                // fills in argument order. A hole with a format part, such as "{0:N0}", fails the
                // parse and stays text.
                var close = source.IndexOf('}', i);
                // A brace that is not an index passes through like text rather
                // than becoming a hole.
                if (close > i && int.TryParse(source.AsSpan(i + 1, close - i - 1), out _))
                {
                    key.Append("%@");
                    // The loop's increment then steps past the closing brace.
                    i = close;
                }
                else
                    key.Append(character);
            }
            else
                key.Append(character);
        }

        return key.ToString();
    }

    /// <summary>
    /// Fill a template's arguments in: each <c>%@</c> takes the next argument in order,
    /// <c>%n$@</c> names one explicitly (1-based), and <c>%%</c> is a literal <c>%</c>.
    /// Any other <c>%</c> sequence passes through verbatim, and a hole whose index is
    /// out of range is dropped.
    /// </summary>
    public static string Format(string template, object[] args)
    {
        // With no %, there are no holes, and the arguments are ignored.
        if (template.IndexOf('%') < 0)
            return template;
        var result = new System.Text.StringBuilder(template.Length + 16);
        // Only implicit %@ holes advance this counter. "%2$@ %@" therefore prints the second
        // argument, then the first.
        var next = 0;
        for (var i = 0; i < template.Length; i++)
        {
            var character = template[i];
            if (character != '%')
            {
                result.Append(character);
                continue;
            }

            if (i + 1 < template.Length && template[i + 1] == '%')
            {
                result.Append('%');
                i++;
                continue;
            }

            var cursor = i + 1;
            var number = 0;
            while (cursor < template.Length && template[cursor] is >= '0' and <= '9')
            {
                number = number * 10 + (template[cursor] - '0');
                cursor++;
            }

            // A $ counts only after at least one digit, so "%$@" is not a hole and is copied as
            // text.
            var explicitIndex = cursor > i + 1 && cursor < template.Length && template[cursor] == '$';
            if (explicitIndex)
                cursor++;

            // Only the % is emitted here, and the characters after it are copied on later
            // iterations, so "%d" stays "%d".
            if (cursor >= template.Length || template[cursor] != '@')
            {
                result.Append(character);
                continue;
            }

            // "%0$@" gives -1 and, like an index past the end, prints nothing.
            var index = explicitIndex ? number - 1 : next++;
            if (index >= 0 && index < args.Length)
                result.Append(Convert.ToString(args[index], System.Globalization.CultureInfo.CurrentCulture));
            i = cursor;
        }

        return result.ToString();
    }

    /// <summary>
    /// Every miss here - no file, an unreadable file, invalid JSON - reads as an
    /// empty table: a broken file in <c>Localization</c> falls back rather than
    /// stopping the shell. Entries with empty values are skipped individually.
    /// </summary>
    private static IReadOnlyDictionary<string, string> Load(string code)
    {
        try
        {
            var path = Path.Combine(TableDirectory, code + ".json");
            if (!File.Exists(path))
                return Empty;
            var table = JsonSerializer.Deserialize<Dictionary<string, string>>(
                File.ReadAllText(path, System.Text.Encoding.UTF8));
            // The JSON literal null deserializes to null. Empty values are dropped so those keys
            // fall through to English.
            return table is null
                ? Empty
                : table.Where(pair => !string.IsNullOrEmpty(pair.Value)).ToDictionary(pair => pair.Key, pair => pair.Value);
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            return Empty;
        }
    }

    private static string PreferencePath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RalvoLin", "language.txt");

    private static AppLanguage ReadPreference()
    {
        try
        {
            return File.Exists(PreferencePath)
                ? AppLanguages.FromCode(File.ReadAllText(PreferencePath))
                : AppLanguage.System;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return AppLanguage.System;
        }
    }

    private static void WritePreference(AppLanguage preference)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PreferencePath)!);
            // System is saved as "system", so the next start keeps following Windows.
            File.WriteAllText(PreferencePath, AppLanguages.Code(preference));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A preference that cannot be saved just reads as System next time.
        }
    }

    /// <summary>
    /// The user's preferred Windows UI languages, best first, followed by
    /// <see cref="CultureInfo.CurrentUICulture"/> as a last resort.
    /// </summary>
    private static IEnumerable<string> SystemLanguages()
    {
        var names = new List<string>();
        try
        {
            // MUI_LANGUAGE_NAME. A null buffer first returns the size, the
            // second call the NUL-separated names.
            var flags = 8u;
            var size = 0u;
            // If the size query fails or reports zero, only the culture name below is used.
            if (GetUserPreferredUILanguages(flags, out _, null, ref size) && size > 0)
            {
                var buffer = new char[size];
                if (GetUserPreferredUILanguages(flags, out _, buffer, ref size))
                    names.AddRange(new string(buffer, 0, (int)size).Split('\0', StringSplitOptions.RemoveEmptyEntries));
            }
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            // Without the API, the culture below is used.
        }

        // This name is added last in every case, so Detect always has at least one tag. An empty
        // name from the invariant culture is skipped there.
        names.Add(CultureInfo.CurrentUICulture.Name);
        return names;
    }

    /// <summary>Reads Windows' ranked UI languages: a null buffer answers with the size,
    /// the second call with the data.</summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetUserPreferredUILanguages(
        uint flags, out uint count, char[]? buffer, ref uint size);
}
