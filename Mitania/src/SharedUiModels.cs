/*
 * Holds a bug report whose computed properties produce its fixed state and display labels, and a
 * process-wide index of downloaded fonts kept as JSON under the local application data folder.
 * Every public store call first runs EnsureLoaded, which reads fonts.json into a case-insensitive
 * dictionary keyed by trimmed family name. SaveRecord replaces a record, drops any cached
 * FontFamily for that key and rewrites the whole file. TryResolveFontFamily turns a usable record
 * into a WPF FontFamily. It first enumerates the fonts in the record's folder, then probes single
 * .ttf/.otf files, and caches what it finds.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using System.Globalization;


namespace Mitania;


public sealed class UserBugReportRecord
{
    public string Id { get; set; } = string.Empty;
    public DateTimeOffset CreatedAt { get; set; }
    public string Area { get; set; } = string.Empty;
    public string Severity { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Steps { get; set; } = string.Empty;
    public string Actual { get; set; } = string.Empty;
    public string Expected { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    /// <summary>
    /// A status counts as fixed when it starts with "Corretto" or equals "Risolto" or "Fixed",
    /// ignoring case. IsFixedUnread below matches only the exact "Corretto", so a status that
    /// merely begins with "Corretto" is fixed but not unread.
    /// </summary>
    public bool IsFixed => Status.StartsWith("Corretto", StringComparison.OrdinalIgnoreCase)
        || Status.Equals("Risolto", StringComparison.OrdinalIgnoreCase)
        || Status.Equals("Fixed", StringComparison.OrdinalIgnoreCase);
    public bool IsFixedUnread => Status.Equals("Corretto", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// DateTimeOffset.MinValue, the default of an unset CreatedAt, yields an empty label instead of
    /// a year-0001 date.
    /// </summary>
    public string CreatedAtLabel => CreatedAt == DateTimeOffset.MinValue ? string.Empty : CreatedAt.ToString("dd/MM/yyyy HH:mm");
    /// <summary>
    /// The label is chosen in this order: any fixed status first, then a nonblank Status passed
    /// through Loc.T, and the "Bug.Status.New" key only when Status is blank.
    /// </summary>
    public string StatusLabel => IsFixed ? Loc.K("Bug.Status.Fixed") : !string.IsNullOrWhiteSpace(Status) ? Loc.T(Status) : Loc.K("Bug.Status.New");
    /// <summary>
    /// The fix note is appended only when IsFixed holds, after the multi-line block built from
    /// every field.
    /// </summary>
    public string Details => Loc.F("Bug.Details", $"Titolo: {Title}\nArea: {Area}\nGravità: {Severity}\nStato: {StatusLabel}\n\nCosa stavi facendo:\n{Steps}\n\nRisultato ottenuto:\n{Actual}\n\nRisultato atteso:\n{Expected}") + (IsFixed ? Loc.K("Bug.FixNote") : string.Empty);
}

/// <summary>
/// DirectoryName is relative to the store's RootDirectory, and Files holds names inside that
/// folder. A record is usable only when that folder exists and at least one listed file is present.
/// </summary>
internal sealed class DownloadedFontRecord
{
    public string Family { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string License { get; set; } = string.Empty;
    public string RepositoryRoot { get; set; } = string.Empty;
    public string DirectoryName { get; set; } = string.Empty;
    public List<string> Files { get; set; } = new();
    public DateTime InstalledUtc { get; set; }
}


/// <summary>
/// Process-wide store of downloaded fonts. _records is loaded lazily until a read succeeds, and
/// every access to it or to ResolvedFamilies happens under SyncRoot.
/// </summary>
internal static class VectorforgeDownloadedFontStore
{
    private static readonly object SyncRoot = new();
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// The cache uses the same comparer and trimmed keys as _records. SaveRecord clears an entry so
    /// that a re-saved family is resolved again from its new files.
    /// </summary>
    private static readonly Dictionary<string, FontFamily> ResolvedFamilies = new(StringComparer.CurrentCultureIgnoreCase);
    private static Dictionary<string, DownloadedFontRecord>? _records;
    private static bool _indexLoaded;

    /// <summary>
    /// Each font gets its own subfolder here, named by DirectoryName, and fonts.json sits at this
    /// level.
    /// </summary>
    internal static string RootDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Vectorforge",
        "UserFonts");

    internal static string CatalogCacheDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Vectorforge",
        "FontCatalog");

    private static string IndexPath => Path.Combine(RootDirectory, "fonts.json");

    /// <summary>
    /// Only usable records count, and blank names are dropped. Names that differ only in case
    /// appear once, sorted with the same culture-aware, case-insensitive comparer.
    /// </summary>
    internal static IReadOnlyList<string> GetFamilyNames()
    {
        EnsureLoaded();
        lock (SyncRoot)
        {
            return _records!.Values
                .Where(IsRecordUsable)
                .Select(record => record.Family)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
    }

    internal static bool IsInstalled(string? family)
    {
        if (string.IsNullOrWhiteSpace(family))
        {
            return false;
        }

        EnsureLoaded();
        lock (SyncRoot)
        {
            // The key is trimmed, so " Foo " finds a record saved under "Foo".
            return _records!.TryGetValue(family.Trim(), out var record) && IsRecordUsable(record);
        }
    }

    internal static bool TryResolveFontFamily(string? family, out FontFamily fontFamily)
    {
        // The Segoe UI fallback is assigned before any check, so callers get a usable family even
        // when this returns false.
        fontFamily = new FontFamily("Segoe UI");
        if (string.IsNullOrWhiteSpace(family))
        {
            return false;
        }

        EnsureLoaded();
        var key = family.Trim();
        DownloadedFontRecord? record;
        lock (SyncRoot)
        {
            // A cache hit returns at once, without checking again that the font files still exist.
            if (ResolvedFamilies.TryGetValue(key, out var cached))
            {
                fontFamily = cached;
                return true;
            }

            // The record is copied out under the lock, and the file-system checks and font loading
            // below run outside it. Two concurrent callers may both build a family; the last write
            // to the cache wins.
            _records!.TryGetValue(key, out record);
        }

        if (record == null || !IsRecordUsable(record))
        {
            return false;
        }

        // Any exception while loading fonts becomes false, and the Segoe UI fallback stays in
        // place.
        try
        {
            var candidate = TryCreateFontFamilyFromDirectory(GetRecordDirectory(record), record.Family);
            if (candidate == null)
            {
                return false;
            }

            lock (SyncRoot)
            {
                ResolvedFamilies[key] = candidate;
            }

            fontFamily = candidate;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The first choice is the family in the folder whose display name matches preferredFamily,
    /// then the first family found. When enumeration finds nothing or throws, it falls back to
    /// probing each font file.
    /// </summary>
    internal static FontFamily? TryCreateFontFamilyFromDirectory(string? directory, string? preferredFamily)
    {
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
        {
            return null;
        }

        // The trailing separator added by CreateDirectoryUri makes the URI name the folder itself,
        // not a file in its parent.
        var directoryUri = CreateDirectoryUri(directory);

        try
        {
            var families = Fonts.GetFontFamilies(directoryUri);
            var byName = families.FirstOrDefault(family => string.Equals(
                GetDisplayFontFamilyName(family),
                preferredFamily,
                StringComparison.CurrentCultureIgnoreCase));
            if (byName != null)
            {
                return byName;
            }

            var first = families.FirstOrDefault();
            if (first != null)
            {
                return first;
            }
        }
        catch
        {
        }

        return TryCreateFontFamilyFromFontFiles(directory, directoryUri, preferredFamily);
    }

    /// <summary>
    /// Only top-level .ttf and .otf files are tried, in enumeration order. The first one whose
    /// family name gives a FontFamily that resolves a normal-style glyph typeface wins.
    /// </summary>
    private static FontFamily? TryCreateFontFamilyFromFontFiles(string directory, Uri directoryUri, string? preferredFamily)
    {
        List<string> fontFiles;
        try
        {
            fontFiles = Directory
                .EnumerateFiles(directory, "*.*", SearchOption.TopDirectoryOnly)
                .Where(path =>
                    Path.GetExtension(path).Equals(".ttf", StringComparison.OrdinalIgnoreCase)
                    || Path.GetExtension(path).Equals(".otf", StringComparison.OrdinalIgnoreCase))
                .ToList();
        }
        catch
        {
            return null;
        }

        foreach (var fontFile in fontFiles)
        {
            try
            {
                var glyphTypeface = new GlyphTypeface(new Uri(Path.GetFullPath(fontFile), UriKind.Absolute));
                if (glyphTypeface.GlyphCount <= 0)
                {
                    continue;
                }

                var familyName = GetGlyphTypefaceFamilyName(glyphTypeface, preferredFamily);
                if (string.IsNullOrWhiteSpace(familyName))
                {
                    continue;
                }

                // The source form "folderUri#FamilyName" tells WPF to look up that family among
                // the fonts in the folder.
                var fontFamily = new FontFamily(directoryUri.AbsoluteUri + "#" + familyName);
                // Resolving a regular typeface confirms that the name really maps to a font in the
                // folder; if it doesn't, the next file is tried.
                if (new Typeface(fontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal).TryGetGlyphTypeface(out var resolved) &&
                    resolved != null)
                {
                    return fontFamily;
                }
            }
            catch
            {
            }
        }

        return null;
    }

    /// <summary>
    /// Names are tried in this order: one equal to preferredFamily, the current UI culture's name,
    /// the en-US name, then the first nonblank name. If reading the names throws, the trimmed
    /// preferredFamily is returned.
    /// </summary>
    private static string GetGlyphTypefaceFamilyName(GlyphTypeface glyphTypeface, string? preferredFamily)
    {
        try
        {
            var names = glyphTypeface.FamilyNames;
            var preferred = names.Values.FirstOrDefault(name =>
                string.Equals(name, preferredFamily, StringComparison.CurrentCultureIgnoreCase));
            if (!string.IsNullOrWhiteSpace(preferred))
            {
                return preferred;
            }

            if (names.TryGetValue(CultureInfo.CurrentUICulture, out var localized) &&
                !string.IsNullOrWhiteSpace(localized))
            {
                return localized;
            }

            var english = CultureInfo.GetCultureInfo("en-US");
            if (names.TryGetValue(english, out var englishName) &&
                !string.IsNullOrWhiteSpace(englishName))
            {
                return englishName;
            }

            return names.Values.FirstOrDefault(name => !string.IsNullOrWhiteSpace(name)) ?? string.Empty;
        }
        catch
        {
            return preferredFamily?.Trim() ?? string.Empty;
        }
    }

    /// <summary>
    /// Without the trailing separator, "C:\Fonts\Foo" used as a base would resolve relative paths
    /// against "C:\Fonts\" and lose "Foo".
    /// </summary>
    private static Uri CreateDirectoryUri(string directory)
    {
        var fullPath = Path.GetFullPath(directory);
        if (!fullPath.EndsWith(Path.DirectorySeparatorChar) &&
            !fullPath.EndsWith(Path.AltDirectorySeparatorChar))
        {
            fullPath += Path.DirectorySeparatorChar;
        }

        return new Uri(fullPath, UriKind.Absolute);
    }

    /// <summary>
    /// Throws ArgumentException for a null record or a blank Family or DirectoryName. A record
    /// whose trimmed family matches an existing one, ignoring case, replaces it.
    /// </summary>
    internal static void SaveRecord(DownloadedFontRecord record)
    {
        if (record == null || string.IsNullOrWhiteSpace(record.Family) || string.IsNullOrWhiteSpace(record.DirectoryName))
        {
            throw new ArgumentException("Record font non valido.", nameof(record));
        }

        EnsureLoaded();
        lock (SyncRoot)
        {
            var key = record.Family.Trim();
            _records![key] = record;
            // Dropping the cached family forces the next TryResolveFontFamily to load it from the
            // saved record's directory.
            ResolvedFamilies.Remove(key);
            SaveIndexUnsafe();
        }
    }

    internal static string GetFamilyDirectory(string? family)
    {
        var safeName = MakeSafeDirectoryName(family);
        return Path.Combine(RootDirectory, safeName);
    }

    /// <summary>
    /// Each invalid file-name character becomes '_', so "a:b" gives "a_b". Blank input, or a blank
    /// result after cleaning, gives "font".
    /// </summary>
    internal static string MakeSafeDirectoryName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "font";
        }

        var invalid = Path.GetInvalidFileNameChars().ToHashSet();
        var cleaned = new string(value.Trim().Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray());
        return string.IsNullOrWhiteSpace(cleaned) ? "font" : cleaned;
    }

    internal static string GetDisplayFontFamilyName(FontFamily? family)
    {
        if (family == null)
        {
            return string.Empty;
        }

        try
        {
            var names = family.FamilyNames;
            var currentLanguage = XmlLanguage.GetLanguage(CultureInfo.CurrentUICulture.IetfLanguageTag);
            if (names.TryGetValue(currentLanguage, out var localizedName) && !string.IsNullOrWhiteSpace(localizedName))
            {
                return localizedName;
            }

            if (names.TryGetValue(XmlLanguage.GetLanguage("en-us"), out var englishName) && !string.IsNullOrWhiteSpace(englishName))
            {
                return englishName;
            }
        }
        catch
        {
        }

        var source = family.Source ?? string.Empty;
        var hashIndex = source.LastIndexOf('#');
        if (hashIndex >= 0 && hashIndex < source.Length - 1)
        {
            return source[(hashIndex + 1)..];
        }

        return source;
    }

    private static void EnsureLoaded()
    {
        lock (SyncRoot)
        {
            // Runs until the index has been read. If reading fails, the dictionary stays empty and
            // the read is retried on the next call, so a save after a passing failure keeps the
            // earlier records.
            if (_records != null && _indexLoaded)
            {
                return;
            }

            // Creating the root first means that later SaveIndexUnsafe calls and font folders have
            // a place to go.
            Directory.CreateDirectory(RootDirectory);
            _records = new Dictionary<string, DownloadedFontRecord>(StringComparer.CurrentCultureIgnoreCase);
            // The flag is set before reading and reset in the catch, so only a failed read leads
            // to a retry; a missing or null file counts as loaded.
            _indexLoaded = true;
            try
            {
                if (!File.Exists(IndexPath))
                {
                    return;
                }

                var loaded = JsonSerializer.Deserialize<List<DownloadedFontRecord>>(File.ReadAllText(IndexPath), JsonOptions);
                if (loaded == null)
                {
                    return;
                }

                foreach (var record in loaded)
                {
                    if (!string.IsNullOrWhiteSpace(record.Family))
                    {
                        // Entries with a blank family are skipped. When the file holds two entries
                        // with the same family, the later one wins.
                        _records[record.Family.Trim()] = record;
                    }
                }
            }
            catch
            {
                _records.Clear();
                _indexLoaded = false;
            }
        }
    }

    /// <summary>
    /// Checks the disk on every call, so a record becomes unusable once its folder or all its
    /// listed files are gone.
    /// </summary>
    private static bool IsRecordUsable(DownloadedFontRecord? record)
    {
        if (record == null || string.IsNullOrWhiteSpace(record.DirectoryName) || record.Files == null || record.Files.Count == 0)
        {
            return false;
        }

        var directory = GetRecordDirectory(record);
        return Directory.Exists(directory) && record.Files.Any(file => File.Exists(Path.Combine(directory, file)));
    }

    private static string GetRecordDirectory(DownloadedFontRecord record)
    {
        return Path.Combine(RootDirectory, record.DirectoryName);
    }

    /// <summary>
    /// Reads _records without locking, so the caller must hold SyncRoot, as SaveRecord does.
    /// </summary>
    private static void SaveIndexUnsafe()
    {
        Directory.CreateDirectory(RootDirectory);
        var tempPath = IndexPath + ".tmp";
        // Records are sorted by family so that the file order stays stable between saves.
        var json = JsonSerializer.Serialize(_records!.Values.OrderBy(record => record.Family, StringComparer.CurrentCultureIgnoreCase).ToList(), JsonOptions);
        // The JSON is written to a .tmp file and then moved over fonts.json, so a failure while
        // writing leaves the previous index in place.
        File.WriteAllText(tempPath, json);
        File.Move(tempPath, IndexPath, overwrite: true);
    }
}
