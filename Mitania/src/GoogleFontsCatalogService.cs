/*
 * Loads the Google Fonts family catalog, trying in turn a cache file written within the last two
 * days, the live metadata endpoint, a cache file of any age, and finally a built-in list. Every
 * source goes through ParseCatalog, which strips a leading prefix, finds the family array under
 * either of two property names, and returns entries deduplicated by family and sorted by
 * popularity. The cache file lives in VectorforgeDownloadedFontStore.CatalogCacheDirectory and is
 * rewritten only after a download parses into at least one entry. One static HttpClient serves
 * every request. GoogleFontPackageInfo and GoogleFontFileInfo are plain data holders with
 * defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Mitania;

/// <summary>
/// One catalog row, built by ParseCatalog or BuildFallbackCatalog; the display properties are
/// computed again on every read.
/// </summary>
internal sealed class GoogleFontCatalogItem
{
    public string Family { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public int? Popularity { get; set; }
    public int StyleCount { get; set; }
    public bool IsVariable { get; set; }
    public string Designers { get; set; } = string.Empty;
    public string Subsets { get; set; } = string.Empty;
    /// <summary>
    /// For example, a raw Category of "SANS_SERIF" displays as "Sans Serif".
    /// </summary>
    public string CategoryDisplay => GoogleFontsCatalogService.NormalizeCategory(Category);
    public string DetailsDisplay
    {
        get
        {
            // Math.Max keeps the label at one style or more, so StyleCount 0 shows "1 stili";
            // StyleCount 4 with IsVariable set shows "4 stili · variabile".
            if (!IsVariable)
            {
                return $"{Math.Max(1, StyleCount)} stili";
            }
            return $"{Math.Max(1, StyleCount)} stili · variabile";
        }
    }
}

internal sealed class GoogleFontPackageInfo
{
    public string Family { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string License { get; set; } = string.Empty;
    public string RepositoryRoot { get; set; } = string.Empty;
    public string RepositorySlug { get; set; } = string.Empty;
    public string MetadataText { get; set; } = string.Empty;
    /// <summary>
    /// Starts as an empty list, so callers can add files without a null check.
    /// </summary>
    public List<GoogleFontFileInfo> Files { get; set; } = new();
}

internal sealed class GoogleFontFileInfo
{
    public string FileName { get; set; } = string.Empty;
    /// <summary>
    /// Files whose style and weight are never set count as normal, weight 400.
    /// </summary>
    public string Style { get; set; } = "normal";
    public int Weight { get; set; } = 400;
}

internal static class GoogleFontsCatalogService
{
    private const string CatalogUrl = "https://fonts.google.com/metadata/fonts";
    /// <summary>
    /// A cache file younger than this is used without any network request.
    /// </summary>
    private static readonly TimeSpan FreshCacheAge = TimeSpan.FromDays(2);

    private static string CachePath => Path.Combine(VectorforgeDownloadedFontStore.CatalogCacheDirectory, "google-fonts-catalog.json");


    /// <summary>
    /// Created once for the class with an 18-second timeout and a fixed User-Agent.
    /// </summary>
    private static readonly HttpClient Http = CreateHttpClient();

    internal static async Task<IReadOnlyList<GoogleFontCatalogItem>> GetCatalogAsync(CancellationToken cancellationToken)
    {
        // Created first so the later cache write cannot fail because the folder is missing.
        Directory.CreateDirectory(VectorforgeDownloadedFontStore.CatalogCacheDirectory);

        if (TryReadFreshCache(out string cachedJson))
        {
            IReadOnlyList<GoogleFontCatalogItem> cachedCatalog = ParseCatalog(cachedJson);
            // A cache file that parses to no entries falls through to a download instead of being
            // returned.
            if (cachedCatalog.Count > 0)
            {
                return cachedCatalog;
            }
        }

        try
        {
            using HttpRequestMessage request = new(HttpMethod.Get, CatalogUrl);
            using HttpResponseMessage response = await Http.SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();

            string json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            IReadOnlyList<GoogleFontCatalogItem> catalog = ParseCatalog(json);
            // Only a download that parses to at least one entry reaches the cache, so an error
            // page or empty body never replaces a good cache file.
            if (catalog.Count > 0)
            {
                // A failed cache write is ignored, and the downloaded catalog is still returned.
                try { File.WriteAllText(CachePath, json, Encoding.UTF8); } catch { }
                return catalog;
            }
        }
        catch when (!cancellationToken.IsCancellationRequested)
        {
        }

        // Any cache file is used here, whatever its age.
        if (TryReadAnyCache(out string oldJson))
        {
            IReadOnlyList<GoogleFontCatalogItem> oldCatalog = ParseCatalog(oldJson);
            if (oldCatalog.Count > 0)
            {
                return oldCatalog;
            }
        }

        // Last resort, reached when there is no usable cache and the download failed or parsed
        // empty.
        return BuildFallbackCatalog();
    }

    internal static string NormalizeCategory(string? category)
    {
        // Underscores and hyphens become spaces, so "sans-serif" and "SANS_SERIF" both match "SANS
        // SERIF" below.
        string value = (category ?? string.Empty).Trim().Replace('_', ' ').Replace('-', ' ');
        if (value.Length == 0)
        {
            // Blank or null input becomes "Altro".
            return "Altro";
        }

        // The five known categories map to fixed labels. Any other value is title-cased word by
        // word; for example, "hand-WRITTEN" becomes "Hand Written". RemoveEmptyEntries keeps
        // word[0] from being read on an empty piece.
        return value.ToUpperInvariant() switch
        {
            "SANS SERIF" => "Sans Serif",
            "SERIF" => "Serif",
            "DISPLAY" => "Display",
            "HANDWRITING" => "Handwriting",
            "MONOSPACE" => "Monospace",
            _ => string.Join(" ", value.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(word => char.ToUpperInvariant(word[0]) + word[1..].ToLowerInvariant()))
        };
    }

    internal static IReadOnlyList<GoogleFontCatalogItem> ParseCatalog(string rawJson)
    {
        // Blank input, a missing array or any parse exception all give an empty list, never an
        // exception. GetCatalogAsync treats an empty list as a failed source.
        if (string.IsNullOrWhiteSpace(rawJson))
        {
            return Array.Empty<GoogleFontCatalogItem>();
        }

        string json = StripJsonPrefix(rawJson);

        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;

            // "familyMetadataList" is tried first and "items" second. Both must hold an array.
            if (!TryGetPropertyIgnoreCase(root, "familyMetadataList", out JsonElement items) || items.ValueKind != JsonValueKind.Array)
            {
                if (!TryGetPropertyIgnoreCase(root, "items", out items) || items.ValueKind != JsonValueKind.Array)
                {
                    return Array.Empty<GoogleFontCatalogItem>();
                }
            }

            var result = new List<GoogleFontCatalogItem>();
            foreach (JsonElement element in items.EnumerateArray())
            {
                // "name" is used when "family" is absent or not a string, and entries with no
                // usable name are skipped.
                string family = GetString(element, "family") ?? GetString(element, "name") ?? string.Empty;
                if (string.IsNullOrWhiteSpace(family))
                {
                    continue;
                }

                // The raw category is stored as it is and only normalized for display.
                string category = GetString(element, "category") ?? "Altro";
                int? popularity = GetInt(element, "popularity");
                int styleCount = 0;
                if (TryGetPropertyIgnoreCase(element, "fonts", out JsonElement fonts))
                {
                    // Styles are counted as the keys of a "fonts" object. When that gives zero,
                    // the length of a "variants" array is used, and the stored value is raised to
                    // at least one.
                    styleCount = fonts.ValueKind == JsonValueKind.Object ? fonts.EnumerateObject().Count() : 0;
                }
                if (styleCount == 0 && TryGetPropertyIgnoreCase(element, "variants", out JsonElement variants) && variants.ValueKind == JsonValueKind.Array)
                {
                    styleCount = variants.GetArrayLength();
                }

                // A family counts as variable only when it has a non-empty "axes" array.
                bool isVariable = TryGetPropertyIgnoreCase(element, "axes", out JsonElement axes) &&
                                  axes.ValueKind == JsonValueKind.Array &&
                                  axes.GetArrayLength() > 0;

                string designers = JoinStringArray(element, "designers");
                string subsets = JoinStringArray(element, "subsets");

                result.Add(new GoogleFontCatalogItem
                {
                    Family = family.Trim(),
                    Category = category,
                    Popularity = popularity,
                    StyleCount = Math.Max(1, styleCount),
                    IsVariable = isVariable,
                    Designers = designers,
                    Subsets = subsets
                });
            }

            // Duplicate families, compared without case, keep their first occurrence. Missing
            // popularity sorts as int.MaxValue, so it goes last. For example, Roboto (1), Lato (3)
            // and Abel (none) come out in that order, and equal popularity falls back to family
            // name.
            return result
                .GroupBy(font => font.Family, StringComparer.CurrentCultureIgnoreCase)
                .Select(group => group.First())
                .OrderBy(font => font.Popularity ?? int.MaxValue)
                .ThenBy(font => font.Family, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
        catch
        {
            return Array.Empty<GoogleFontCatalogItem>();
        }
    }

    private static string StripJsonPrefix(string value)
    {
        // A leading BOM and whitespace are removed first, so the prefix check sees the real start
        // of the text.
        string trimmed = value.TrimStart('\uFEFF', ' ', '\r', '\n', '\t');
        if (trimmed.StartsWith(")]}'", StringComparison.Ordinal))
        {
            // When the text starts with ")]}'", everything before the first brace is dropped. If
            // no brace exists, the text is left as it is, and the parse fails into an empty list.
            int jsonStart = trimmed.IndexOf('{');
            if (jsonStart >= 0)
            {
                trimmed = trimmed[jsonStart..];
            }
        }

        return trimmed;
    }


    /// <summary>
    /// Scans the properties in order, and the first case-insensitive match wins. A non-object
    /// element always returns false with a default value.
    /// </summary>
    private static bool TryGetPropertyIgnoreCase(JsonElement element, string name, out JsonElement value)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (JsonProperty property in element.EnumerateObject())
            {
                if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
            }
        }

        value = default;
        return false;
    }

    private static string? GetString(JsonElement element, string name)
    {
        // A present but non-string value gives null, just like a missing one.
        return TryGetPropertyIgnoreCase(element, name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }

    private static int? GetInt(JsonElement element, string name)
    {
        if (!TryGetPropertyIgnoreCase(element, name, out JsonElement value))
        {
            return null;
        }

        // Accepts a JSON number that fits Int32, or a string that int.TryParse accepts. A value
        // such as 3.5, "abc" or an out-of-range number gives null.
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int number))
        {
            return number;
        }

        if (value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), out number))
        {
            return number;
        }

        return null;
    }

    private static string JoinStringArray(JsonElement element, string name)
    {
        if (!TryGetPropertyIgnoreCase(element, name, out JsonElement value) || value.ValueKind != JsonValueKind.Array)
        {
            return string.Empty;
        }

        // Non-string and blank entries are dropped, and the rest are joined with ", "; for
        // example, ["A", 5, "", "B"] gives "A, B".
        return string.Join(", ", value.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.String).Select(item => item.GetString()).Where(item => !string.IsNullOrWhiteSpace(item)));
    }


    private static bool TryReadFreshCache(out string json)
    {
        json = string.Empty;
        try
        {
            // Freshness is measured from the file's last write time in UTC against FreshCacheAge.
            // Any I/O error makes the cache count as unusable.
            if (!File.Exists(CachePath) || DateTime.UtcNow - File.GetLastWriteTimeUtc(CachePath) > FreshCacheAge)
            {
                return false;
            }

            json = File.ReadAllText(CachePath, Encoding.UTF8);
            // A cache file that exists but is blank is reported as absent.
            return !string.IsNullOrWhiteSpace(json);
        }
        catch
        {
            return false;
        }
    }

    private static bool TryReadAnyCache(out string json)
    {
        json = string.Empty;
        try
        {
            // Same as TryReadFreshCache but with no age limit, for use after a failed download.
            if (!File.Exists(CachePath))
            {
                return false;
            }

            json = File.ReadAllText(CachePath, Encoding.UTF8);
            return !string.IsNullOrWhiteSpace(json);
        }
        catch
        {
            return false;
        }
    }

    private static HttpClient CreateHttpClient()
    {
        HttpClient client = new() { Timeout = TimeSpan.FromSeconds(18) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Vectorforge/1.0 (+Google Fonts browser)");
        return client;
    }

    private static IReadOnlyList<GoogleFontCatalogItem> BuildFallbackCatalog()
    {
        // Popularity is the position in this list plus one, so the list order is the ranking.
        // Every entry has one style and is not variable.
        return new[]
        {
            ("Roboto", "Sans Serif"),
            ("Open Sans", "Sans Serif"),
            ("Montserrat", "Sans Serif"),
            ("Lato", "Sans Serif"),
            ("Poppins", "Sans Serif"),
            ("Roboto Condensed", "Sans Serif"),
            ("Oswald", "Sans Serif"),
            ("Raleway", "Sans Serif"),
            ("Noto Sans", "Sans Serif"),
            ("Nunito", "Sans Serif"),
            ("Rubik", "Sans Serif"),
            ("Inter", "Sans Serif"),
            ("Work Sans", "Sans Serif"),
            ("Fira Sans", "Sans Serif"),
            ("Source Sans 3", "Sans Serif"),
            ("Barlow", "Sans Serif"),
            ("Archivo", "Sans Serif"),
            ("DM Sans", "Sans Serif"),
            ("Manrope", "Sans Serif"),
            ("Mulish", "Sans Serif"),
            ("Quicksand", "Sans Serif"),
            ("Karla", "Sans Serif"),
            ("Josefin Sans", "Sans Serif"),
            ("Libre Franklin", "Sans Serif"),
            ("Merriweather", "Serif"),
            ("Playfair Display", "Serif"),
            ("Source Serif 4", "Serif"),
            ("Libre Baskerville", "Serif"),
            ("Arvo", "Serif"),
            ("Bitter", "Serif"),
            ("Cinzel", "Serif"),
            ("Abril Fatface", "Display"),
            ("Bebas Neue", "Display"),
            ("Anton", "Display"),
            ("Lobster", "Display"),
            ("Pacifico", "Handwriting"),
            ("Dancing Script", "Handwriting"),
            ("Caveat", "Handwriting"),
            ("Roboto Mono", "Monospace"),
            ("Fira Code", "Monospace"),
            ("Space Mono", "Monospace"),
            ("Ubuntu Mono", "Monospace"),
            ("Inconsolata", "Monospace"),
            ("JetBrains Mono", "Monospace")
        }.Select((font, index) => new GoogleFontCatalogItem
        {
            Family = font.Item1,
            Category = font.Item2,
            Popularity = index + 1,
            StyleCount = 1
        }).ToList();
    }
}
