using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Mitania;

/// <summary>
/// Draws release notes into a panel: the content blocks PatchNotesCatalog.NormalizeContent left
/// (title, text, bullet, divider, with their runs), or the plain notes when there are none. Text
/// without a colour of its own takes the window's PatchNotesPrimaryTextBrush and
/// PatchNotesMutedTextBrush resources, so it follows the window theme.
/// </summary>
internal static class ReleaseNotesRichRenderer
{
    public static void RenderIntoPanel(Panel panel, IReadOnlyList<ReleaseNoteBlock>? blocks, string? notes, bool isLightTheme)
    {
        panel.Children.Clear();
        if (blocks == null || blocks.Count == 0)
        {
            // Plain notes keep their own line breaks.
            var plain = new TextBlock { Text = notes ?? string.Empty, TextWrapping = TextWrapping.Wrap };
            plain.SetResourceReference(TextBlock.ForegroundProperty, "PatchNotesPrimaryTextBrush");
            panel.Children.Add(plain);
            return;
        }

        foreach (var block in blocks)
            panel.Children.Add(CreateBlock(block, isLightTheme));
    }

    private static UIElement CreateBlock(ReleaseNoteBlock block, bool isLightTheme)
    {
        var indent = 18.0 * block.IndentLevel;
        if (block.Type == "divider")
        {
            var divider = new Border { Height = 1, Margin = new Thickness(indent, 10, 0, 10) };
            divider.SetResourceReference(Border.BackgroundProperty, "PatchNotesMutedTextBrush");
            return divider;
        }

        var text = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = block.Alignment switch
            {
                "center" => TextAlignment.Center,
                "right" => TextAlignment.Right,
                "justify" => TextAlignment.Justify,
                _ => TextAlignment.Left
            },
            Margin = new Thickness(0, 0, 0, 6)
        };
        if (block.Type == "title")
        {
            text.FontSize = 17;
            text.FontWeight = FontWeights.SemiBold;
            text.Margin = new Thickness(0, 8, 0, 6);
        }

        // A bullet's colour is for its dot; its text keeps the primary brush.
        var color = ResolveColor(block.Color, isLightTheme);
        if (color.HasValue && block.Type != "bullet")
            text.Foreground = new SolidColorBrush(color.Value);
        else
            text.SetResourceReference(TextBlock.ForegroundProperty, "PatchNotesPrimaryTextBrush");

        // A numbered or bulleted list item gets its marker in front of the text, e.g. "2. ".
        var marker = block.ListStyle switch
        {
            "number" => $"{Math.Max(1, block.ListIndex)}. ",
            "bullet" => "• ",
            _ => string.Empty
        };
        if (marker.Length > 0)
            text.Inlines.Add(new Run(marker));

        if (block.Runs == null)
            text.Inlines.Add(new Run(block.Text));
        else
            foreach (var run in block.Runs)
                text.Inlines.Add(CreateRun(run));

        if (block.Type != "bullet")
        {
            text.Margin = new Thickness(indent + text.Margin.Left, text.Margin.Top, 0, text.Margin.Bottom);
            return text;
        }

        // A bullet block is a coloured dot before its text; its colour names the kind of change.
        var row = new DockPanel { Margin = new Thickness(indent, 0, 0, 6) };
        var dot = new Ellipse
        {
            Width = 8,
            Height = 8,
            Margin = new Thickness(2, 6, 10, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Fill = new SolidColorBrush(color ?? ResolveColor("green", isLightTheme)!.Value)
        };
        text.Margin = new Thickness(0);
        DockPanel.SetDock(dot, Dock.Left);
        row.Children.Add(dot);
        row.Children.Add(text);
        return row;
    }

    private static Run CreateRun(ReleaseNoteRun source)
    {
        var run = new Run(source.Text)
        {
            FontSize = source.FontSize,
            FontWeight = FontWeight.FromOpenTypeWeight(source.FontWeight),
            FontStyle = source.Italic ? FontStyles.Italic : FontStyles.Normal,
            BaselineAlignment = source.Baseline switch
            {
                "superscript" => BaselineAlignment.Superscript,
                "subscript" => BaselineAlignment.Subscript,
                _ => BaselineAlignment.Baseline
            }
        };
        if (source.FontFamily != null)
            run.FontFamily = new FontFamily(source.FontFamily);
        if (source.Underline || source.Strikethrough)
        {
            var decorations = new TextDecorationCollection();
            if (source.Underline)
                decorations.Add(TextDecorations.Underline);
            if (source.Strikethrough)
                decorations.Add(TextDecorations.Strikethrough);
            run.TextDecorations = decorations;
        }
        if (source.Foreground != null)
            run.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(source.Foreground));
        if (source.Background != null)
            run.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(source.Background));
        return run;
    }

    /// <summary>
    /// Named colours have a darker shade on the light theme so they stay readable on white; a
    /// "#RRGGBB" or "#AARRGGBB" value is used as it is. Anything else gives null.
    /// </summary>
    private static Color? ResolveColor(string? value, bool isLightTheme)
    {
        return value switch
        {
            "green" => isLightTheme ? Color.FromRgb(30, 130, 70) : Color.FromRgb(87, 199, 133),
            "blue" => isLightTheme ? Color.FromRgb(36, 110, 180) : Color.FromRgb(96, 170, 230),
            "orange" => isLightTheme ? Color.FromRgb(190, 100, 20) : Color.FromRgb(240, 160, 80),
            "red" => isLightTheme ? Color.FromRgb(180, 40, 40) : Color.FromRgb(235, 100, 100),
            "purple" => isLightTheme ? Color.FromRgb(120, 70, 170) : Color.FromRgb(180, 140, 230),
            "yellow" => isLightTheme ? Color.FromRgb(150, 120, 0) : Color.FromRgb(230, 200, 90),
            "gray" => isLightTheme ? Color.FromRgb(100, 110, 120) : Color.FromRgb(150, 160, 170),
            { Length: 7 or 9 } hex when hex[0] == '#' && hex.Skip(1).All(Uri.IsHexDigit) => (Color)ColorConverter.ConvertFromString(hex),
            _ => null
        };
    }
}
