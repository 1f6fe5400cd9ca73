/*
 * Reads text returned by a GRBL-family controller. ParseSettings turns dollar-setting lines into
 * an id-to-value map, and ParseFirmware classifies the firmware and builds a one-line summary.
 * FormatValue renders a setting back as text, using the decimals recorded in GrblParameterCatalog.
 * ContainsTerminalResponse and IsErrorTerminal decide whether a reply has finished and whether it
 * failed. All of them go through Normalize and SplitLines, so carriage-return variants and blank
 * lines are handled in one place.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Mitania.MachineSettings;

internal static class GrblSettingsParser
{
    /// <summary>
    /// Matches lines such as "$110 = 500.000" from the start, accepting a comma as the decimal
    /// separator and an optional exponent. Text after the number is ignored, so "$13=0 (report
    /// inches)" still gives id 13 and value 0.
    /// </summary>
    private static readonly Regex SettingRegex = new(
        @"^\s*\$(?<id>\d+)\s*=\s*(?<value>[-+]?(?:\d+(?:[\.,]\d*)?|[\.,]\d+)(?:[eE][-+]?\d+)?)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex VersionTagRegex = new(
        @"\[VER:(?<version>[^\]]+)\]",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    public static Dictionary<int, double> ParseSettings(string? rawText)
    {
        var values = new Dictionary<int, double>();
        foreach (var line in SplitLines(rawText))
        {
            var match = SettingRegex.Match(line);
            if (!match.Success)
            {
                continue;
            }
            // An id too large for int, or a value that is not finite, drops only that line instead
            // of failing the whole parse.
            if (!int.TryParse(
                    match.Groups["id"].Value,
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out var id)
                || !double.TryParse(
                    match.Groups["value"].Value.Replace(',', '.'),
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out var value)
                || !double.IsFinite(value))
            {
                continue;
            }
            // Indexer assignment means a repeated id keeps the last value seen, so "$1=10"
            // followed by "$1=25" leaves 25.
            values[id] = value;
        }
        return values;
    }

    public static GrblFirmwareInfo ParseFirmware(string? rawText)
    {
        var text = Normalize(rawText);
        // The checks are case-insensitive and span the whole reply, so HAL and GRBL on different
        // lines still count as grblHAL.
        var looksLikeGrblHal = text.Contains("grblHAL", StringComparison.OrdinalIgnoreCase)
            || (text.Contains("HAL", StringComparison.OrdinalIgnoreCase)
                && text.Contains("GRBL", StringComparison.OrdinalIgnoreCase));
        var looksLikeEsp32 = text.Contains("ESP32", StringComparison.OrdinalIgnoreCase)
            || text.Contains("FluidNC", StringComparison.OrdinalIgnoreCase);
        // Only the first [VER:...] tag is used, and its inner text is trimmed. For example,
        // "[VER:1.1f]" gives version 1.1f and the summary "GRBL · 1.1f".
        var versionMatch = VersionTagRegex.Match(text);
        var version = versionMatch.Success ? versionMatch.Groups["version"].Value.Trim() : string.Empty;

        var firstUsefulLine = SplitLines(text)
            .Select(line => line.Trim())
            .FirstOrDefault(line =>
                line.Contains("grbl", StringComparison.OrdinalIgnoreCase)
                || line.Contains("FluidNC", StringComparison.OrdinalIgnoreCase)
                || line.StartsWith("[VER:", StringComparison.OrdinalIgnoreCase))
            ?? string.Empty;

        // grblHAL takes precedence over the ESP32/FluidNC flag when both are set.
        var product = looksLikeGrblHal ? "grblHAL" : looksLikeEsp32 ? "GRBL / ESP32" : "GRBL";
        // The summary falls back in order: product plus version, then the first line naming grbl
        // or FluidNC or starting with [VER:, then the product name with a fixed suffix.
        var summary = !string.IsNullOrWhiteSpace(version)
            ? $"{product} · {version}"
            : !string.IsNullOrWhiteSpace(firstUsefulLine)
                ? TrimForDisplay(firstUsefulLine, 90)
                : $"{product} rilevato";

        return new GrblFirmwareInfo
        {
            Summary = summary,
            Version = version,
            RawText = text,
            LooksLikeGrblHal = looksLikeGrblHal,
            LooksLikeEsp32 = looksLikeEsp32,
        };
    }

    public static string FormatValue(int parameterId, double value)
    {
        var definition = GrblParameterCatalog.Find(parameterId);
        var decimals = definition?.Decimals ?? InferDecimals(value);
        // Integer and bitmask editors always show whole numbers, overriding any catalog decimals,
        // so 7.0 for a bitmask prints as "7".
        if (definition?.EditorKind is GrblParameterEditorKind.Integer
            or GrblParameterEditorKind.BitMask)
        {
            decimals = 0;
        }

        // The '#' placeholders drop trailing zeros and are capped at six. With 3 decimals, 1.500
        // prints as "1.5" and 250 prints as "250".
        var format = decimals <= 0
            ? "0"
            : "0." + new string('#', Math.Min(6, decimals));
        return value.ToString(format, CultureInfo.InvariantCulture);
    }

    public static bool ContainsTerminalResponse(string? rawText, out string terminalLine)
    {
        // Scans from the last line back, so the most recent ok, error or ALARM line wins when a
        // buffer holds several.
        foreach (var line in SplitLines(rawText).Reverse())
        {
            var trimmed = line.Trim();
            if (trimmed.Equals("ok", StringComparison.OrdinalIgnoreCase)
                || trimmed.StartsWith("error:", StringComparison.OrdinalIgnoreCase)
                || trimmed.StartsWith("ALARM:", StringComparison.OrdinalIgnoreCase))
            {
                terminalLine = trimmed;
                return true;
            }
        }

        terminalLine = string.Empty;
        return false;
    }

    public static bool IsErrorTerminal(string terminalLine)
        => terminalLine.StartsWith("error:", StringComparison.OrdinalIgnoreCase)
        || terminalLine.StartsWith("ALARM:", StringComparison.OrdinalIgnoreCase);

    public static IReadOnlyList<string> SplitLines(string? text)
        => Normalize(text)
            .Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// CRLF is replaced before lone CR, because the reverse order would turn each CRLF into two
    /// newlines in RawText.
    /// </summary>
    public static string Normalize(string? text)
        => (text ?? string.Empty)
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n');

    /// <summary>
    /// Values within 1e-7 of an integer show as whole numbers. Anything else gets up to three
    /// decimals, so 0.8 prints as "0.8".
    /// </summary>
    private static int InferDecimals(double value)
        => Math.Abs(value - Math.Round(value)) < 0.0000001 ? 0 : 3;

    /// <summary>
    /// Keeps the result within maximumLength characters including the ellipsis. With 90, a
    /// 120-character line becomes its first 89 characters plus "…".
    /// </summary>
    private static string TrimForDisplay(string value, int maximumLength)
    {
        var trimmed = value.Trim();
        return trimmed.Length <= maximumLength
            ? trimmed
            : trimmed[..Math.Max(1, maximumLength - 1)] + "…";
    }
}
