/*
 * Cleans and orders the release history and its rich note content before display. NormalizeEntries
 * drops empty or duplicate versions, writes trimmed values back onto each kept entry, flags the
 * installed one and sorts newest first. It calls NormalizeContent to rebuild each entry's blocks
 * and runs with every style field forced into a known value or null. NormalizeVersion is public so
 * callers can compare versions in the same canonical form that IsInstalled is computed from.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mitania;

internal static class PatchNotesCatalog
{
    public static IReadOnlyList<ReleaseHistoryEntry> NormalizeEntries(IEnumerable<ReleaseHistoryEntry>? entries, string installedVersion)
    {
        // The installed version goes through the same normalization as entry versions, so "v1.2.3"
        // and "1.2.3" still match.
        var normalizedInstalledVersion = NormalizeVersion(installedVersion);
        // Versions that normalize to the same string are collapsed, and GroupBy keeps the first
        // one in input order. For example, "v1.2.3" followed by "1.2.3" keeps only the first
        // entry. Missing fields become empty strings rather than null.
        return (entries ?? Enumerable.Empty<ReleaseHistoryEntry>())
            .Where(entry => entry != null && !string.IsNullOrWhiteSpace(entry.Version))
            .GroupBy(entry => NormalizeVersion(entry.Version), StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .Select(entry =>
            {
                entry.Version = NormalizeVersion(entry.Version);
                entry.Notes = entry.Notes?.Trim() ?? string.Empty;
                entry.Content = NormalizeContent(entry.Content);
                entry.PublishedUtc = entry.PublishedUtc?.Trim() ?? string.Empty;
                entry.DownloadUrl = entry.DownloadUrl?.Trim() ?? string.Empty;
                entry.Sha256 = entry.Sha256?.Trim() ?? string.Empty;
                entry.IsInstalled = entry.Version.Equals(normalizedInstalledVersion, StringComparison.OrdinalIgnoreCase);
                return entry;
            })
            .OrderByDescending(entry => ParseLooseVersion(entry.Version))
            .ThenByDescending(entry => ParsePublishedUtc(entry.PublishedUtc))
            .ToArray();
    }

    /// <summary>
    /// A block survives if it has visible text, is a divider, or has at least one run with
    /// non-empty text. Each survivor becomes a new block, and its Text falls back to the trimmed
    /// concatenation of its run texts. Bullets always get a named color, defaulting to green.
    /// Titles get a named color, a hex color or null. Other types keep their color only trimmed.
    /// </summary>
    public static List<ReleaseNoteBlock> NormalizeContent(IEnumerable<ReleaseNoteBlock>? blocks)
    {
        return (blocks ?? Enumerable.Empty<ReleaseNoteBlock>())
            .Where(block => block != null && (!string.IsNullOrWhiteSpace(block.Text)
                || string.Equals(block.Type, "divider", StringComparison.OrdinalIgnoreCase)
                || block.Runs?.Any(run => !string.IsNullOrEmpty(run.Text)) == true))
            .Select(block =>
            {
                var type = NormalizeBlockType(block.Type);
                var normalizedRuns = NormalizeRuns(block.Runs);
                var normalizedText = !string.IsNullOrWhiteSpace(block.Text)
                    ? block.Text.Trim()
                    : string.Concat(normalizedRuns?.Select(run => run.Text) ?? Enumerable.Empty<string>()).Trim();
                return new ReleaseNoteBlock
                {
                    Type = type,
                    Color = type switch
                    {
                        "bullet" => NormalizeBlockColor(block.Color),
                        "title" => NormalizeOptionalBlockColor(block.Color),
                        _ => block.Color?.Trim()
                    },
                    Text = normalizedText,
                    Alignment = NormalizeAlignment(block.Alignment),
                    ListStyle = NormalizeListStyle(block.ListStyle),
                    ListIndex = Math.Max(0, block.ListIndex),
                    IndentLevel = Math.Max(0, block.IndentLevel),
                    Runs = normalizedRuns
                };
            })
            .ToList();
    }

    /// <summary>
    /// Run text is kept untrimmed so spacing between adjacent runs is preserved. A font size
    /// outside 8–96 becomes 14. A weight of zero or less becomes 400, and the rest is clamped to
    /// 1–999, so 1200 becomes 999. Returns null instead of an empty list when no run has text.
    /// </summary>
    private static List<ReleaseNoteRun>? NormalizeRuns(IEnumerable<ReleaseNoteRun>? runs)
    {
        var normalized = (runs ?? Enumerable.Empty<ReleaseNoteRun>())
            .Where(run => run != null && !string.IsNullOrEmpty(run.Text))
            .Select(run => new ReleaseNoteRun
            {
                Text = run.Text,
                FontFamily = string.IsNullOrWhiteSpace(run.FontFamily) ? null : run.FontFamily.Trim(),
                FontSize = run.FontSize is >= 8 and <= 96 ? run.FontSize : 14,
                FontWeight = Math.Clamp(run.FontWeight <= 0 ? 400 : run.FontWeight, 1, 999),
                Italic = run.Italic,
                Underline = run.Underline,
                Strikethrough = run.Strikethrough,
                Baseline = NormalizeBaseline(run.Baseline),
                Foreground = NormalizeHexColor(run.Foreground),
                Background = NormalizeHexColor(run.Background)
            })
            .ToList();

        return normalized.Count == 0 ? null : normalized;
    }

    /// <summary>
    /// Any unrecognised or missing type falls back to "text", so the renderer only sees four
    /// values.
    /// </summary>
    private static string NormalizeBlockType(string? value)
    {
        return (value ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "title" => "title",
            "bullet" => "bullet",
            "divider" => "divider",
            _ => "text"
        };
    }

    private static string NormalizeBlockColor(string? value)
    {
        return (value ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "blue" => "blue",
            "orange" => "orange",
            "red" => "red",
            "purple" => "purple",
            "yellow" => "yellow",
            "gray" => "gray",
            _ => "green"
        };
    }

    /// <summary>
    /// Unlike NormalizeBlockColor there is no default. Anything that is neither a known name nor a
    /// valid hex color yields null.
    /// </summary>
    private static string? NormalizeOptionalBlockColor(string? value)
    {
        return (value ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "green" => "green",
            "blue" => "blue",
            "orange" => "orange",
            "red" => "red",
            "purple" => "purple",
            "yellow" => "yellow",
            "gray" => "gray",
            _ => NormalizeHexColor(value)
        };
    }

    private static string? NormalizeListStyle(string? value)
    {
        return (value ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "bullet" => "bullet",
            "number" => "number",
            _ => null
        };
    }

    private static string NormalizeAlignment(string? value)
    {
        return (value ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "center" => "center",
            "right" => "right",
            "justify" => "justify",
            _ => "left"
        };
    }

    private static string? NormalizeBaseline(string? value)
    {
        return (value ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "superscript" => "superscript",
            "subscript" => "subscript",
            _ => null
        };
    }

    /// <summary>
    /// Accepts only '#' followed by 6 or 8 hex digits and returns it upper-cased. Shorthand such as
    /// "#abc" or a bare name yields null.
    /// </summary>
    private static string? NormalizeHexColor(string? value)
    {
        var normalized = value?.Trim() ?? string.Empty;
        if (normalized.Length is 7 or 9 && normalized[0] == '#'
            && normalized.Skip(1).All(Uri.IsHexDigit))
            return normalized.ToUpperInvariant();

        return null;
    }

    /// <summary>
    /// Strips one leading 'v' and rebuilds the first three dot-separated parts as non-negative
    /// integers. For example, "v01.2.3-beta" gives "1.2.0", because "3-beta" fails to parse. Inputs
    /// with fewer than three parts are returned trimmed but otherwise unchanged.
    /// </summary>
    public static string NormalizeVersion(string? version)
    {
        var normalized = (version ?? string.Empty).Trim();
        if (normalized.StartsWith("v", StringComparison.OrdinalIgnoreCase))
            normalized = normalized[1..];

        var parts = normalized.Split('.', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 3)
            return normalized;

        return $"{ParsePart(parts[0])}.{ParsePart(parts[1])}.{ParsePart(parts[2])}";
    }

    private static System.Version ParseLooseVersion(string? value)
    {
        var normalized = NormalizeVersion(value);
        var parts = normalized.Split('.', StringSplitOptions.RemoveEmptyEntries);
        var major = 0;
        var minor = 0;
        var build = 0;
        var revision = 0;

        for (var i = 0; i < Math.Min(parts.Length, 4); i++)
        {
            var parsed = int.TryParse(parts[i], out var number) ? number : 0;
            switch (i)
            {
                case 0:
                    major = parsed;
                    break;
                case 1:
                    minor = parsed;
                    break;
                case 2:
                    build = parsed;
                    break;
                default:
                    revision = parsed;
                    break;
            }
        }

        return new System.Version(major, minor, build, revision);
    }

    private static DateTime ParsePublishedUtc(string? value)
    {
        // Dates are parsed with the current culture. An unparseable or empty date becomes
        // DateTime.MinValue, which puts it last in the descending tie-break.
        return DateTime.TryParse(value, out var parsed) ? parsed.ToUniversalTime() : DateTime.MinValue;
    }

    private static int ParsePart(string value)
    {
        return int.TryParse(value, out var number) ? Math.Max(0, number) : 0;
    }
}
