/*
 * Resolves UI strings from a resource manager whose invariant resources hold the Italian source
 * text and whose culture sets hold translations. Initialize or SaveAndApply pick a code,
 * NormalizeLanguageCode folds it to one of five codes, and ApplyCulture stores the culture that
 * Get, Format and the translate methods read. Two lazily built tables translate text produced at
 * run time back through its key. One is a reverse map from source text to key, and the other is a
 * list of regex rules built from placeholder templates. LocalizedDisplayValueConverter exposes
 * that runtime translation to data bindings.
 */
using System.Globalization;
using System.Resources;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Data;

namespace Mitania.Localization;

/// <summary>
/// Central access point for UI strings and language selection. The source of
/// UI strings stays Italian; resources supply the English, German, French, and
/// Spanish translations.
/// </summary>
internal static class LocalizationService
{
    internal const string Italian = "it";
    internal const string English = "en";
    internal const string German = "de";
    internal const string French = "fr";
    internal const string Spanish = "es";

    internal static string CurrentLanguageCode { get; private set; } = Italian;
    internal static CultureInfo CurrentUICulture { get; private set; } = CultureInfo.GetCultureInfo("it-IT");

    /// <summary>
    /// Every lookup goes through this manager; a missing resource set surfaces as
    /// MissingManifestResourceException, which Get and GetItalian turn into the key itself.
    /// </summary>
    private static readonly ResourceManager Resources = new("Vectorforge.Localization.Strings", Assembly.GetExecutingAssembly());
    /// <summary>
    /// Display order for a language picker; every code NormalizeLanguageCode can return appears
    /// here, which GetLanguageDisplayName relies on.
    /// </summary>
    private static readonly IReadOnlyList<(string Code, string DisplayName)> Languages =
    [
        (Italian, "Italiano"),
        (English, "English"),
        (German, "Deutsch"),
        (French, "Français"),
        (Spanish, "Español")
    ];
    /// <summary>
    /// Both tables are built from the invariant resources once, on first use, so switching language
    /// does not rebuild them.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, string>> SourceToKey = new(
        BuildSourceToKeyMap,
        LazyThreadSafetyMode.ExecutionAndPublication);
    private static readonly Lazy<IReadOnlyList<RuntimeTranslationRule>> RuntimeRules = new(
        BuildRuntimeTranslationRules,
        LazyThreadSafetyMode.ExecutionAndPublication);

    internal static IReadOnlyList<(string Code, string DisplayName)> AvailableLanguages => Languages;
    /// <summary>
    /// Reflects the preference store only; Initialize never saves, so a language taken from
    /// arguments or from Windows is not recorded.
    /// </summary>
    internal static bool HasExplicitLanguageSelection => LanguagePreferenceStore.HasSavedLanguage;

    /// <summary>
    /// Sources are tried in order: a --lang= or /lang= argument, then the saved preference, then
    /// the Windows UI language; anything unrecognized ends up Italian.
    /// </summary>
    internal static void Initialize(IEnumerable<string>? args = null)
    {
        var language = TryGetLanguageFromArguments(args);
        if (string.IsNullOrWhiteSpace(language))
            language = LanguagePreferenceStore.TryLoad();
        if (language is null)
            language = NormalizeSupportedWindowsLanguage(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);

        ApplyCulture(language);
    }

    internal static void ApplyCulture(string? code)
    {
        var normalized = NormalizeLanguageCode(code);
        // The normalized code is always one of the five, so the default arm is the Italian case.
        var culture = normalized switch
        {
            English => CultureInfo.GetCultureInfo("en-US"),
            German => CultureInfo.GetCultureInfo("de-DE"),
            French => CultureInfo.GetCultureInfo("fr-FR"),
            Spanish => CultureInfo.GetCultureInfo("es-ES"),
            _ => CultureInfo.GetCultureInfo("it-IT")
        };

        CurrentLanguageCode = normalized;
        CurrentUICulture = culture;
        CultureInfo.CurrentUICulture = culture;
        // Setting the default thread culture as well makes threads started later use the new
        // language, not just the current thread.
        CultureInfo.DefaultThreadCurrentUICulture = culture;
    }

    internal static void SaveAndApply(string? code)
    {
        // The folded code, not the raw input, is persisted, so a later load gets one of the five
        // codes.
        var normalized = NormalizeLanguageCode(code);
        LanguagePreferenceStore.Save(normalized);
        ApplyCulture(normalized);
    }

    internal static string NormalizeLanguageCode(string? code)
    {
        // Matching is case-insensitive after trimming: "  EN-GB " becomes "en-gb" and maps to
        // English, while unlisted regional forms such as "de-at", empty or null input all become
        // Italian.
        var value = (code ?? string.Empty).Trim().ToLowerInvariant();
        return value switch
        {
            English or "en-us" or "en-gb" or "english" => English,
            German or "de-de" or "deutsch" or "german" => German,
            French or "fr-fr" or "french" or "français" or "francais" => French,
            Spanish or "es-es" or "spanish" or "español" or "espanol" => Spanish,
            _ => Italian
        };
    }

    /// <summary>
    /// Always reads the it-IT resources whatever the current language, then the invariant ones, and
    /// finally returns the key so a missing entry stays visible.
    /// </summary>
    internal static string GetItalian(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
            return string.Empty;

        try
        {
            return Resources.GetString(key, CultureInfo.GetCultureInfo("it-IT")) ??
                   Resources.GetString(key, CultureInfo.InvariantCulture) ??
                   key;
        }
        catch (MissingManifestResourceException)
        {
            return key;
        }
    }

    /// <summary>
    /// Same fallback chain as GetItalian but for the current culture; ResourceManager also walks
    /// parent cultures, so a missing translation yields the invariant text before the key.
    /// </summary>
    internal static string Get(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
            return string.Empty;

        try
        {
            return Resources.GetString(key, CurrentUICulture) ??
                   Resources.GetString(key, CultureInfo.InvariantCulture) ??
                   key;
        }
        catch (MissingManifestResourceException)
        {
            return key;
        }
    }

    /// <summary>
    /// Translates a source UI string using the existing resource key dictionary.
    /// </summary>
    internal static string TranslateSource(string? italianSource)
    {
        if (string.IsNullOrEmpty(italianSource))
            return italianSource ?? string.Empty;

        // Matching is exact and case-sensitive; text with no entry is returned as given.
        return SourceToKey.Value.TryGetValue(italianSource, out var key)
            ? Get(key)
            : italianSource;
    }

    /// <summary>
    /// Translates generated UI strings and diagnostics by source text, falling
    /// back to resource templates whose placeholders capture the variable parts.
    /// </summary>
    internal static string TranslateRuntimeText(string? source)
    {
        // Italian is the source language, so the text is already correct and both tables are
        // skipped.
        if (string.IsNullOrEmpty(source) || CurrentLanguageCode == Italian)
            return source ?? string.Empty;

        if (SourceToKey.Value.TryGetValue(source, out var key))
            return Get(key);

        // Exact matches were handled above; rules are ordered most specific first and the first
        // matching rule wins.
        foreach (var rule in RuntimeRules.Value)
        {
            var match = rule.Pattern.Match(source);
            if (!match.Success)
                continue;

            // Captures are keyed by placeholder number so the translated template may use them in
            // a different order, such as {1} before {0}.
            var captures = new Dictionary<int, string>();
            foreach (var placeholderIndex in rule.PlaceholderIndexes)
            {
                var group = match.Groups[$"p{placeholderIndex}"];
                if (group.Success)
                    captures[placeholderIndex] = group.Value;
            }

            return RenderTemplateWithCapturedValues(Get(rule.Key), captures);
        }

        return source;
    }

    internal static string Format(string key, params object?[] args) =>
        string.Format(CurrentUICulture, Get(key), args);

    /// <summary>
    /// Only the interpolated string's arguments are used; its own format is replaced by the
    /// resource template, so positions must line up with {0}, {1} there.
    /// </summary>
    internal static string Format(string key, FormattableString source) =>
        string.Format(CurrentUICulture, Get(key), source.GetArguments());

    internal static string FormatSource(string italianSource, params object?[] args) =>
        string.Format(CurrentUICulture, TranslateSource(italianSource), args);

    internal static string GetLanguageDisplayName(string? code)
    {
        var normalized = NormalizeLanguageCode(code);
        // First cannot fail because the normalized code is always one of the listed codes.
        return Languages.First(x => x.Code == normalized).DisplayName;
    }

    private static string? TryGetLanguageFromArguments(IEnumerable<string>? args)
    {
        if (args is null)
            return null;

        // The first argument with a non-empty value wins; "/lang=DE" yields "de", while a bare
        // "--lang=" is ignored and the search continues.
        foreach (var arg in args)
        {
            if (arg.StartsWith("--lang=", StringComparison.OrdinalIgnoreCase) ||
                arg.StartsWith("/lang=", StringComparison.OrdinalIgnoreCase))
            {
                var index = arg.IndexOf('=');
                if (index >= 0 && index < arg.Length - 1)
                    return NormalizeLanguageCode(arg[(index + 1)..]);
            }
        }
        return null;
    }

    /// <summary>
    /// Takes a two-letter name such as "de"; languages outside the five, for example "pt", become
    /// Italian.
    /// </summary>
    private static string NormalizeSupportedWindowsLanguage(string code) =>
        NormalizeLanguageCode(code);

    private static IReadOnlyDictionary<string, string> BuildSourceToKeyMap()
    {
        var mappings = new Dictionary<string, string>(StringComparer.Ordinal);
        // Loads the invariant set if it is not loaded yet; without one the map stays empty and
        // TranslateSource returns its input unchanged.
        if (Resources.GetResourceSet(CultureInfo.InvariantCulture, createIfNotExists: true, tryParents: true) is not { } resourceSet)
            return mappings;

        var entries = new List<(string Key, string Source)>();
        foreach (System.Collections.DictionaryEntry entry in resourceSet)
        {
            if (entry.Key is not string key || entry.Value is not string source || string.IsNullOrEmpty(source))
                continue;

            entries.Add((key, source));
        }

        // Prefer shared UI keys over control-local keys when different keys
        // happen to contain the same Italian source string.
        foreach (var entry in entries
            .OrderBy(entry => entry.Key.StartsWith("UI.", StringComparison.Ordinal) ? 0 : 1)
            .ThenBy(entry => entry.Key, StringComparer.Ordinal))
        {
            // TryAdd keeps the first key seen, so after the ordering above a UI. key wins, and
            // among keys of the same kind the ordinally smallest does.
            mappings.TryAdd(entry.Source, entry.Key);
        }

        return mappings;
    }

    private static IReadOnlyList<RuntimeTranslationRule> BuildRuntimeTranslationRules()
    {
        // Rules come from every invariant string, not a dedicated set; TryBuildRuntimeRule decides
        // which ones qualify.
        if (Resources.GetResourceSet(CultureInfo.InvariantCulture, createIfNotExists: true, tryParents: true) is not { } invariantResources)
            return [];

        var rules = new List<RuntimeTranslationRule>();
        foreach (System.Collections.DictionaryEntry entry in invariantResources)
        {
            if (entry.Key is not string key ||
                entry.Value is not string sourceTemplate ||
                string.IsNullOrWhiteSpace(sourceTemplate) ||
                !TryBuildRuntimeRule(key, sourceTemplate, out var rule) ||
                rule is null)
            {
                continue;
            }

            rules.Add(rule);
        }

        // More literal letters means a more specific pattern, so it is tried first; template
        // length and then the key break ties, keeping the order stable between runs.
        return rules
            .OrderByDescending(rule => rule.LiteralWeight)
            .ThenByDescending(rule => rule.SourceTemplate.Length)
            .ThenBy(rule => rule.Key, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Turns a composite format template into an anchored regex: literal runs are escaped and each
    /// numbered placeholder becomes a named lazy group. For "Impossibile aprire {0}: {1}", the text
    /// "Impossibile aprire a.txt: negato" gives p0 "a.txt" and p1 "negato".
    /// </summary>
    private static bool TryBuildRuntimeRule(
        string key,
        string sourceTemplate,
        out RuntimeTranslationRule? rule)
    {
        var pattern = new System.Text.StringBuilder("^");
        var literalBuffer = new System.Text.StringBuilder();
        var placeholders = new HashSet<int>();
        var literalLetters = 0;

        void FlushLiteral()
        {
            if (literalBuffer.Length == 0)
                return;

            var literal = literalBuffer.ToString();
            // Only letters count toward the weight; digits, spaces and punctuation do not.
            literalLetters += literal.Count(char.IsLetter);
            pattern.Append(Regex.Escape(literal));
            literalBuffer.Clear();
        }

        var hasPlaceholder = false;
        var index = 0;
        while (index < sourceTemplate.Length)
        {
            var character = sourceTemplate[index];

            // Doubled braces are escapes, as in string.Format, and match a single literal brace.
            if (character == '{' && index + 1 < sourceTemplate.Length && sourceTemplate[index + 1] == '{')
            {
                literalBuffer.Append('{');
                index += 2;
                continue;
            }

            if (character == '}' && index + 1 < sourceTemplate.Length && sourceTemplate[index + 1] == '}')
            {
                literalBuffer.Append('}');
                index += 2;
                continue;
            }

            if (character != '{')
            {
                literalBuffer.Append(character);
                index++;
                continue;
            }

            // A lone { with no closing } later in the template is kept as literal text.
            var close = sourceTemplate.IndexOf('}', index + 1);
            if (close < 0)
            {
                literalBuffer.Append(character);
                index++;
                continue;
            }

            var rawPlaceholder = sourceTemplate[(index + 1)..close];
            // Alignment and format parts are dropped: "{0,5:N2}" contributes index 0, and the
            // captured text later replaces the whole placeholder.
            var separatorIndex = rawPlaceholder.IndexOfAny([',', ':']);
            var indexText = separatorIndex >= 0
                ? rawPlaceholder[..separatorIndex]
                : rawPlaceholder;
            // After trimming, NumberStyles.None accepts plain digits only, so "{-1}" or "{name}"
            // stays literal text.
            if (!int.TryParse(indexText.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var placeholderIndex))
            {
                literalBuffer.Append(sourceTemplate, index, close - index + 1);
                index = close + 1;
                continue;
            }

            FlushLiteral();
            hasPlaceholder = true;
            if (placeholders.Add(placeholderIndex))
            {
                // Each placeholder captures its value non-greedily.
                pattern.Append($"(?<p{placeholderIndex}>.*?)");
            }
            else
            {
                // Repeated placeholders must carry the same captured value.
                pattern.Append($@"\k<p{placeholderIndex}>");
            }
            index = close + 1;
        }

        FlushLiteral();
        // The end anchor makes the lazy groups stretch to the end of the input instead of matching
        // empty.
        pattern.Append('$');

        // Keep very generic patterns (for example "{0}") from becoming accidental rules.
        if (!hasPlaceholder || literalLetters < 6)
        {
            // For example "Errore: {0}" has exactly six letters and qualifies, while "File {0}"
            // has four and is rejected.
            rule = null;
            return false;
        }

        try
        {
            var options = RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant;
            var compiled = new Regex(pattern.ToString(), options);
            rule = new RuntimeTranslationRule(
                key,
                sourceTemplate,
                compiled,
                placeholders.OrderBy(value => value).ToArray(),
                literalLetters);
            return true;
        }
        catch (ArgumentException)
        {
            // An invalid pattern only drops this template from the rules.
            rule = null;
            return false;
        }
    }

    /// <summary>
    /// Inserts captured values into the translated template using the same parsing rules as
    /// TryBuildRuntimeRule, so the two must stay in step.
    /// </summary>
    private static string RenderTemplateWithCapturedValues(
        string? template,
        IReadOnlyDictionary<int, string> values)
    {
        if (string.IsNullOrEmpty(template) || values.Count == 0)
            return template ?? string.Empty;

        var builder = new System.Text.StringBuilder();
        var index = 0;
        while (index < template.Length)
        {
            var character = template[index];

            if (character == '{' && index + 1 < template.Length && template[index + 1] == '{')
            {
                builder.Append('{');
                index += 2;
                continue;
            }

            if (character == '}' && index + 1 < template.Length && template[index + 1] == '}')
            {
                builder.Append('}');
                index += 2;
                continue;
            }

            if (character != '{')
            {
                builder.Append(character);
                index++;
                continue;
            }

            var close = template.IndexOf('}', index + 1);
            if (close < 0)
            {
                builder.Append(character);
                index++;
                continue;
            }

            var rawPlaceholder = template[(index + 1)..close];
            var separatorIndex = rawPlaceholder.IndexOfAny([',', ':']);
            var indexText = separatorIndex >= 0
                ? rawPlaceholder[..separatorIndex]
                : rawPlaceholder;
            if (int.TryParse(indexText.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var placeholderIndex) &&
                values.TryGetValue(placeholderIndex, out var value))
            {
                builder.Append(value);
                index = close + 1;
                continue;
            }

            // Placeholders without a captured value, or with a non-numeric index, are copied
            // verbatim with their braces.
            builder.Append(template, index, close - index + 1);
            index = close + 1;
        }

        return builder.ToString();
    }

    /// <summary>
    /// LiteralWeight is the letter count from TryBuildRuntimeRule; PlaceholderIndexes are distinct
    /// and ascending.
    /// </summary>
    private sealed record RuntimeTranslationRule(
        string Key,
        string SourceTemplate,
        Regex Pattern,
        IReadOnlyList<int> PlaceholderIndexes,
        int LiteralWeight);
}

/// <summary>
/// Singleton binding converter that shows values through TranslateRuntimeText; it ignores the
/// binding's culture and uses the service's current language.
/// </summary>
internal sealed class LocalizedDisplayValueConverter : IValueConverter
{
    private LocalizedDisplayValueConverter()
    {
    }

    internal static readonly LocalizedDisplayValueConverter Instance = new();

    /// <summary>
    /// Any value is converted with ToString first; null becomes an empty string.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        LocalizationService.TranslateRuntimeText((value?.ToString()) ?? string.Empty);

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value!;
}
