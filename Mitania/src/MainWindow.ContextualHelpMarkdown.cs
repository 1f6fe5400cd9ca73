/*
 * Turns contextual-help Markdown into WPF elements in ContextualHelpContentPanel, and syncs the
 * app's machine profile after controller settings are applied. RenderContextualHelpMarkdown walks
 * the text line by line and emits one block per heading, callout, list item, rule or paragraph.
 * Each text block goes through AddContextualHelpInlines for bold, code and link text. Every brush
 * is looked up as a theme resource first, with a hex colour used when the lookup fails.
 * NormalizeContextualHelpText reduces text to an accent-free, lowercase form for comparison.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Mitania.Licensing;
using Mitania.MachineSettings;
using MediaColor = System.Windows.Media.Color;
using MediaBrush = System.Windows.Media.Brush;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaPoint = System.Windows.Point;
using MediaMatrix = System.Windows.Media.Matrix;

namespace Mitania;

public partial class MainWindow : Window
{
    /// <summary>
    /// The parameterless constructor chains to the main constructor, passing a LicenseManager built
    /// with four null arguments.
    /// </summary>
    public MainWindow() : this(new LicenseManager(null, null, null, null))
    {
    }

    /// <summary>
    /// Renderizza il Markdown della guida contestuale nel pannello dedicato: intestazioni ###, note >, liste puntate
    /// e numerate, separatori --- e paragrafi su piu righe.
    /// </summary>
    private void RenderContextualHelpMarkdown(string markdown)
    {
        // Clearing first means each call replaces the panel's content rather than appending to it.
        ContextualHelpContentPanel.Children.Clear();
        // CRLF is folded to LF before splitting, so "a\r\nb" gives ["a","b"]; a lone "\r" is not
        // split on.
        var lines = (markdown ?? string.Empty).Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        var index = 0;
        while (index < lines.Length)
        {
            var line = lines[index].Trim();
            if (string.IsNullOrWhiteSpace(line)) { index++; continue; }
            // Any line starting with "###", including "####", becomes a heading; the strip helper
            // removes the leading hashes and spaces.
            if (line.StartsWith("###", StringComparison.Ordinal))
            {
                ContextualHelpContentPanel.Children.Add(new TextBlock
                {
                    Text = StripContextualHelpMarkdown(line), Foreground = ContextualHelpResourceBrush("ContextHelpAccentBrush", "#FF8FD0FF"), FontSize = 15,
                    FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 6)
                });
                index++;
                continue;
            }
            if (line.StartsWith(">", StringComparison.Ordinal))
            {
                var rows = new List<string>();
                // Consecutive lines that start with '>' are merged into one callout.
                // TrimStart('>', ' ') also drops nested markers, so "> > note" gives "note".
                while (index < lines.Length && lines[index].TrimStart().StartsWith(">", StringComparison.Ordinal))
                {
                    rows.Add(lines[index].TrimStart().TrimStart('>', ' '));
                    index++;
                }
                ContextualHelpContentPanel.Children.Add(new Border
                {
                    Background = ContextualHelpResourceBrush("ContextHelpCalloutBackgroundBrush", "#FF102D42"), BorderBrush = ContextualHelpResourceBrush("ContextHelpCalloutBorderBrush", "#FF3A82B4"),
                    BorderThickness = new Thickness(3, 0, 0, 0),
                    CornerRadius = new CornerRadius(4), Padding = new Thickness(10, 8, 8, 8), Margin = new Thickness(0, 7, 0, 9),
                    Child = CreateContextualHelpParagraph(string.Join(" ", rows))
                });
                continue;
            }
            // "2) Step" yields marker "2." and text "Step". "- item" and "* item" yield "•" and
            // line[2..]. A dash with no following space, as in "-item", falls through to the
            // paragraph case.
            var itemMatch = Regex.Match(line, "^(\\d+)[.)]\\s+(.+)$");
            if (line.StartsWith("- ", StringComparison.Ordinal) || line.StartsWith("* ", StringComparison.Ordinal) || itemMatch.Success)
            {
                var marker = itemMatch.Success ? itemMatch.Groups[1].Value + "." : "•";
                var itemText = itemMatch.Success ? itemMatch.Groups[2].Value : line[2..];
                ContextualHelpContentPanel.Children.Add(CreateContextualHelpListItem(marker, itemText));
                index++;
                continue;
            }
            if (line == "---")
            {
                ContextualHelpContentPanel.Children.Add(new Border
                {
                    Height = 1, Background = ContextualHelpResourceBrush("ContextHelpFooterBorderBrush", "#FF303B46"), Margin = new Thickness(0, 10, 0, 10)
                });
                index++;
                continue;
            }
            // Paragraph text keeps absorbing following lines until a blank line, a '#', a '>', or
            // a list marker. The lines are joined with spaces, so hard line breaks inside a
            // paragraph are not kept.
            var paragraphRows = new List<string> { line };
            index++;
            while (index < lines.Length)
            {
                var next = lines[index].Trim();
                if (string.IsNullOrWhiteSpace(next) || next.StartsWith("#", StringComparison.Ordinal) || next.StartsWith(">", StringComparison.Ordinal) ||
                    next.StartsWith("- ", StringComparison.Ordinal) || next.StartsWith("* ", StringComparison.Ordinal) || Regex.IsMatch(next, "^\\d+[.)]\\s+")) break;
                paragraphRows.Add(next);
                index++;
            }
            ContextualHelpContentPanel.Children.Add(CreateContextualHelpParagraph(string.Join(" ", paragraphRows)));
        }
        // Null, empty or all-blank input leaves the panel empty, so a generic pointer to the full
        // guide is shown instead.
        if (ContextualHelpContentPanel.Children.Count == 0)
            ContextualHelpContentPanel.Children.Add(CreateContextualHelpParagraph("Consulta la guida completa per i dettagli di questo argomento."));
    }

    private TextBlock CreateContextualHelpParagraph(string text)
    {
        var block = new TextBlock
        {
            Foreground = ContextualHelpResourceBrush("PrimaryTextBrush", "#FFD1D9E2"), FontSize = 12, LineHeight = 19,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8)
        };
        AddContextualHelpInlines(block, text);
        return block;
    }

    /// <summary>
    /// The marker sits in a fixed 25-pixel column and the text fills the remaining star-sized
    /// column, so wrapped lines stay indented past the marker.
    /// </summary>
    private Grid CreateContextualHelpListItem(string marker, string text)
    {
        var grid = new Grid { Margin = new Thickness(0, 1, 0, 6) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(25) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(new TextBlock
        {
            Text = marker, Foreground = ContextualHelpResourceBrush("ContextHelpAccentBrush", "#FF65BDF5"), FontSize = 12,
            FontWeight = FontWeights.Bold, Margin = new Thickness(1, 1, 5, 0)
        });
        var paragraph = CreateContextualHelpParagraph(text);
        // The paragraph's bottom margin is removed so the spacing between items comes only from
        // the grid's own margin.
        paragraph.Margin = new Thickness(0);
        Grid.SetColumn(paragraph, 1);
        grid.Children.Add(paragraph);
        return grid;
    }

    /// <summary>Converte il Markdown inline supportato in TextElement gerarchici WPF, evitando raw asterischi visibili.</summary>
    private void AddContextualHelpInlines(TextBlock block, string text)
    {
        // Markdown links "[text](url)" are reduced to their visible text before any inline styling
        // is applied.
        var normalized = Regex.Replace(text ?? string.Empty, "\\[([^\\]]+)\\]\\([^\\)]+\\)", "$1");
        // The lazy patterns match the shortest span, so "**a** and `b`" gives two separate
        // matches. An unpaired "**" or backtick does not match and stays as literal text.
        var matches = Regex.Matches(normalized, "(\\*\\*.+?\\*\\*|`.+?`)");
        var previous = 0;
        foreach (Match match in matches)
        {
            // Plain text between matches is emitted as an unstyled Run, which keeps the original
            // order of the text.
            if (match.Index > previous) block.Inlines.Add(new Run(normalized[previous..match.Index]));
            var raw = match.Value;
            if (raw.StartsWith("**", StringComparison.Ordinal))
                block.Inlines.Add(new Run(raw[2..^2]) { FontWeight = FontWeights.SemiBold, Foreground = ContextualHelpResourceBrush("ContextHelpTitleBrush", "#FFFFFFFF") });
            else block.Inlines.Add(new Run(raw[1..^1]) { FontFamily = new FontFamily("Consolas"), Foreground = ContextualHelpResourceBrush("ContextHelpCodeBrush", "#FFFFD37A") });
            previous = match.Index + match.Length;
        }
        if (previous < normalized.Length) block.Inlines.Add(new Run(normalized[previous..]));
    }

    /// <summary>
    /// Removes "**", backticks and "__" anywhere in the text, then strips leading '#', '&gt;', '-',
    /// '*' and spaces. For example, "### **Setup**" becomes "Setup".
    /// </summary>
    private static string StripContextualHelpMarkdown(string text) =>
        (text ?? string.Empty).Replace("**", string.Empty, StringComparison.Ordinal).Replace("`", string.Empty, StringComparison.Ordinal)
        .Replace("__", string.Empty, StringComparison.Ordinal).TrimStart('#', '>', '-', '*', ' ').Trim();

    /// <summary>
    /// Tracing "2. Però, **Velocità**!": stripping gives "2. Però, Velocità!". FormD splits off the
    /// accents and dropping the marks gives "pero"/"velocita". Punctuation becomes spaces, spaces
    /// are collapsed to "2 pero velocita", and the leading number is removed, leaving "pero
    /// velocita".
    /// </summary>
    private static string NormalizeContextualHelpText(string text)
    {
        var normalized = StripContextualHelpMarkdown(text).Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(normalized.Length);
        foreach (var character in normalized)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.NonSpacingMark) continue;
            builder.Append(char.IsLetterOrDigit(character) ? char.ToLowerInvariant(character) : ' ');
        }
        return Regex.Replace(Regex.Replace(builder.ToString(), "\\s+", " ").Trim(), "^\\d+\\s+", string.Empty);
    }

    private static System.Windows.Media.SolidColorBrush ContextualHelpBrush(string hex) =>
        new((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));

    /// <summary>
    /// TryFindResource searches the window's resource scope. A missing key, or a resource that is
    /// not a Brush, falls back to a new brush parsed from the hex string.
    /// </summary>
    private System.Windows.Media.Brush ContextualHelpResourceBrush(string resourceKey, string fallbackHex) =>
        TryFindResource(resourceKey) as System.Windows.Media.Brush ?? ContextualHelpBrush(fallbackHex);

    private void ControllerSettingsWindow_SettingsApplied(object? sender, GrblSettingsAppliedEventArgs e)
    {
        var maxSChanged = false;
        // Parameter 30 is taken as the controller's Max S only when it was among the changed ids,
        // is present in the snapshot, and is finite and positive.
        if (e.ChangedParameterIds.Contains(30) &&
            e.Snapshot.Parameters.TryGetValue(30, out var maxSValue) &&
            double.IsFinite(maxSValue) && maxSValue > 0)
        {
            // The value is rounded half away from zero and clamped to at least 1: 999.5 gives
            // 1000, and 0.4 rounds to 0 and becomes 1.
            var synchronizedMaxS = Math.Max(1, (int)Math.Round(maxSValue, MidpointRounding.AwayFromZero));
            if (_appConfig.Machine.MaxSValue != synchronizedMaxS)
            {
                _appConfig.Machine.MaxSValue = synchronizedMaxS;
                maxSChanged = true;
                AppendMainLaserLog($"Profilo Mitania sincronizzato con il controller: Max S = {synchronizedMaxS}.");
            }
        }

        // The profile is stored before saving to disk so that the saved configuration includes the
        // new Max S; the job panel is then refreshed to show it.
        if (maxSChanged)
        {
            EnsureActiveMachineProfileStored();
            SaveAppConfigurationToDisk();
            RefreshMainLaserJobPanel();
        }

        // Because && binds tighter than ||, this reads as id 5 or any id from 20 to 27.
        if (e.ChangedParameterIds.Any(static id => id == 5 || id >= 20 && id <= 27))
            AutomaticHomingConfigurationChanged();

        // These steps run on every apply, whatever ids changed. The laser frame and the confirmed
        // user origin are invalidated, and the log lists the ids sorted, for example "$5, $30".
        InvalidateLaserFrameAfterMachineMove(null);
        InvalidateConfirmedUserOrigin();
        AppendMainLaserLog("Parametri controller aggiornati e verificati: " + string.Join(", ", e.ChangedParameterIds.OrderBy(static id => id).Select(static id => "$" + id)) + ".");
        UpdateStatus("Parametri controller laser aggiornati.");
    }
}
